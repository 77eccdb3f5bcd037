// Stand-in for the WinRing0 library's C# wrapper (OpenLibSys.Ols) and for the board behind it.
// The real wrapper drives the WinRing0 kernel driver; neither it nor the hardware can be had here.
// Only the members IxriVex calls are present. Ports act as a plain register file, except the EC's
// index/data pair 0x360/0x361, whose indexes 5 to 7 answer the setting STANDIN_EC_VERSION, and the
// EC's PM1 channel (0x206 status and command, 0x202 data), which plays the EC's follow mode and
// the SPI ROM behind it, an MX25L1006E whose content lives in the file named by STANDIN_SPI_ROM.
// STANDIN_PM1_PENDING, a hex byte, is a reply the EC has left unread on PM1 when the driver loads.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenLibSys
{
    public class Ols
    {
        public enum Status
        {
            NO_ERROR,
            DLL_NOT_FOUND,
            DLL_INCORRECT_VERSION,
            DLL_INITIALIZE_ERROR,
        }

        public enum OlsDllStatus
        {
            OLS_DLL_NO_ERROR,
            OLS_DLL_UNSUPPORTED_PLATFORM,
            OLS_DLL_DRIVER_NOT_LOADED,
            OLS_DLL_DRIVER_NOT_FOUND,
            OLS_DLL_DRIVER_UNLOADED,
            OLS_DLL_DRIVER_NOT_LOADED_ON_NETWORK,
            OLS_DLL_UNKNOWN_ERROR,
        }

        public enum OlsDriverType
        {
            OLS_DRIVER_TYPE_WIN_9X,
            OLS_DRIVER_TYPE_WIN_NT,
            OLS_DRIVER_TYPE_WIN_NT_X64,
            OLS_DRIVER_TYPE_WIN_NT_IA64,
        }

        const ushort EC_INDEX_port = 0x360;
        const ushort EC_DATA_port = 0x361;
        const ushort PM1_CMD_port = 0x206;
        const ushort PM1_DATA_port = 0x202;
        const byte PM1_OBF = 0x01;
        const int ROM_SIZE = 0x20000;
        static readonly byte[] JedecId = { 0xC2, 0x20, 0x11 };

        readonly Dictionary<ushort, byte> ports = new Dictionary<ushort, byte>();
        readonly string ecVersion = Environment.GetEnvironmentVariable("STANDIN_EC_VERSION") ?? "102";
        readonly string romPath = Environment.GetEnvironmentVariable("STANDIN_SPI_ROM") ?? "spi.rom";
        readonly byte[] rom = new byte[ROM_SIZE];

        // PM1: the byte waiting for the host, whether the EC is idle (in follow mode), and the
        // follow-mode command (0x02 or 0x03) whose byte comes next.
        bool obf, idle;
        byte pm1Data, pendingCommand;

        // The SPI frame in progress: its opcode and the bytes sent after it, and how many bytes
        // have been clocked out of the ROM.
        readonly List<byte> frame = new List<byte>();
        int clocked;
        bool writeEnabled;

        public Ols()
        {
            Erase(0, ROM_SIZE);
            string pending = Environment.GetEnvironmentVariable("STANDIN_PM1_PENDING");
            if (pending != null)
            {
                Answer(Convert.ToByte(pending, 16));
            }
            if (File.Exists(romPath))
            {
                byte[] content = File.ReadAllBytes(romPath);
                Array.Copy(content, rom, Math.Min(content.Length, ROM_SIZE));
            }
        }

        public uint GetStatus()
        {
            return (uint)Status.NO_ERROR;
        }

        public uint GetDllStatus()
        {
            return (uint)OlsDllStatus.OLS_DLL_NO_ERROR;
        }

        // The stand-in has no version of its own: it answers 0.0.0.0.
        public uint GetDllVersion(ref byte major, ref byte minor, ref byte revision, ref byte release)
        {
            major = minor = revision = release = 0;
            return 0;
        }

        public uint GetDriverVersion(ref byte major, ref byte minor, ref byte revision, ref byte release)
        {
            return GetDllVersion(ref major, ref minor, ref revision, ref release);
        }

        public uint GetDriverType()
        {
            return (uint)(Environment.Is64BitProcess ? OlsDriverType.OLS_DRIVER_TYPE_WIN_NT_X64 : OlsDriverType.OLS_DRIVER_TYPE_WIN_NT);
        }

        public byte ReadIoPortByte(ushort port)
        {
            if (port == PM1_CMD_port)
            {
                // The stand-in takes each byte at once, so IBF always reads 0.
                return obf ? PM1_OBF : (byte)0;
            }
            if (port == PM1_DATA_port)
            {
                obf = false;
                return pm1Data;
            }
            if (port == EC_DATA_port)
            {
                int index = ReadRegister(EC_INDEX_port) - 5;
                if (index >= 0 && index < 3 && index < ecVersion.Length)
                {
                    return (byte)ecVersion[index];
                }
            }
            return ReadRegister(port);
        }

        public void WriteIoPortByte(ushort port, byte value)
        {
            if (port == PM1_CMD_port)
            {
                Pm1Command(value);
                return;
            }
            ports[port] = value;
        }

        // PCI configuration address in the form the wrapper uses: bus, device and function packed.
        public uint PciBusDevFunc(uint bus, uint dev, uint func)
        {
            return ((bus & 0xFF) << 8) | ((dev & 0x1F) << 3) | (func & 7);
        }

        // The board's PCI configuration space is not played; the write is taken and dropped.
        public void WritePciConfigWord(uint pciAddress, uint regAddress, ushort value)
        {
        }

        void Pm1Command(byte value)
        {
            byte pending = pendingCommand;
            pendingCommand = 0;
            if (pending == 0x02)
            {
                frame.Clear();
                frame.Add(value);
                clocked = 0;
                return;
            }
            if (pending == 0x03)
            {
                frame.Add(value);
                return;
            }
            if (value == 0xDC)
            {
                idle = true;
                Answer(0x33);
                return;
            }
            if (!idle)
            {
                return;
            }
            switch (value)
            {
                case 0xFC:
                    idle = false;
                    break;
                case 0x01:
                    EndFrame();
                    break;
                case 0x02:
                case 0x03:
                    pendingCommand = value;
                    break;
                case 0x04:
                    Answer(ClockOut());
                    break;
                case 0x05:
                    EndFrame();
                    File.WriteAllBytes(romPath, rom);
                    break;
            }
        }

        void Answer(byte value)
        {
            pm1Data = value;
            obf = true;
        }

        byte Opcode => frame.Count > 0 ? frame[0] : (byte)0;

        int Address()
        {
            return ((frame[1] << 16) | (frame[2] << 8) | frame[3]) & (ROM_SIZE - 1);
        }

        byte ClockOut()
        {
            int n = clocked++;
            byte opcode = Opcode;
            if (opcode == 0x9F && n < JedecId.Length)
            {
                return JedecId[n];
            }
            if (opcode == 0x05)
            {
                // Status register: WIP (bit 0) is always clear, as work ends with its frame.
                return (byte)(writeEnabled ? 0x02 : 0);
            }
            if (opcode == 0x0B && frame.Count >= 5)
            {
                return rom[(Address() + n) % ROM_SIZE];
            }
            return 0xFF;
        }

        // Chip select goes high: a write enable, erase or program frame takes effect now.
        void EndFrame()
        {
            byte opcode = Opcode;
            if (opcode == 0x06)
            {
                writeEnabled = true;
            }
            else if (writeEnabled && opcode == 0x20 && frame.Count == 4)
            {
                Erase(Address() & ~0xFFF, 0x1000);
            }
            else if (writeEnabled && opcode == 0x60 && frame.Count == 1)
            {
                Erase(0, ROM_SIZE);
            }
            else if (writeEnabled && opcode == 0x02 && frame.Count > 4)
            {
                int address = Address();
                for (int i = 4; i < frame.Count; i++)
                {
                    rom[(address & ~0xFF) | ((address + i - 4) & 0xFF)] &= frame[i];
                }
                writeEnabled = false;
            }
            frame.Clear();
            clocked = 0;
        }

        void Erase(int start, int length)
        {
            for (int i = start; i < start + length; i++)
            {
                rom[i] = 0xFF;
            }
            writeEnabled = false;
        }

        byte ReadRegister(ushort port)
        {
            byte value;
            ports.TryGetValue(port, out value);
            return value;
        }
    }
}
