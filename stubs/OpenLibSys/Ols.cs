// Stand-in for the WinRing0 library's C# wrapper (OpenLibSys.Ols) and for the board behind it.
// The real wrapper drives the WinRing0 kernel driver; neither it nor the hardware can be had here.
// Only the members IxriVex calls are present. Ports act as a plain register file, except the EC's
// index/data pair 0x360/0x361, whose indexes 5 to 7 answer the setting STANDIN_EC_VERSION.
using System;
using System.Collections.Generic;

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

        readonly Dictionary<ushort, byte> ports = new Dictionary<ushort, byte>();
        readonly string ecVersion = Environment.GetEnvironmentVariable("STANDIN_EC_VERSION") ?? "102";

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

        byte ReadRegister(ushort port)
        {
            byte value;
            ports.TryGetValue(port, out value);
            return value;
        }
    }
}
