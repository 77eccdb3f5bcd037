/*
 * Writes an EC firmware image into SPI flash over the EC's follow mode, driven from the command
 * line. Main makes sure the process is elevated, writes the WinRing0 DLL, license text and drivers
 * from embedded data, initialises port access, deletes the local copies, and then reads a file
 * name and three "1" flags. The image is loaded into a buffer prefilled with 0xFF, and the flash
 * range is erased, programmed in 256-byte pages and optionally read back, with progress shown on
 * fixed console rows 0 to 7. Afterwards the EC ports are restored and the local files removed, and
 * the program can wait for a key and force power-off before exiting with code 1.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
namespace IxriVex
{

    class Program
    {
        /// <summary>
        /// Nothing assigns GetSpiid or verify after this point, so the ID-only block in Main runs
        /// only if these initial values are edited.
        /// </summary>
        static bool GetSpiid = false;
        static bool verify = true;
        /// <summary>
        /// Hold the three ID bytes from the last show_spi_id call.
        /// </summary>
        static byte val1 = 0, val2 = 0, val3 = 0;
        static String filepath = "";
        /// <summary>
        /// 8388608 is 0x20000 * 64, the exact count Main fills with 0xFF, while erase, program and
        /// verify reach at most the first 0x20000 bytes.
        /// </summary>
        static byte[] filebuf = new byte[8388608];
        /// <summary>
        /// Each flag becomes true only when its argument is exactly "1", and any other text leaves
        /// it false.
        /// </summary>
        static bool shut_down = false, anykey = false, allerase = false, verifyfail = false;
        /// <summary>
        /// Packed to match a token-privileges block holding a single privilege: Count is 1,
        /// followed by the LUID and its attribute flags, as AdjustTokenPrivileges expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }
        
        
        const int SE_PRIVILEGE_ENABLED = 0x00000002;
        const int TOKEN_QUERY = 0x00000008;
        const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        const int EWX_LOGOFF = 0x00000000;
        const int EWX_SHUTDOWN = 0x00000001;
        const int EWX_REBOOT = 0x00000002;
        const int EWX_FORCE = 0x00000004;
        const int EWX_POWEROFF = 0x00000008;
        const int EWX_FORCEIFHUNG = 0x00000010;
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();
        [
        DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc,  ref IntPtr phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name,  ref long pluid);
        [
        DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [ DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int DoFlag, int rea);

        [DllImport("User32")]
        public extern static void LockWorkStation();

        [DllImport("shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] System.Text.StringBuilder lpszPath, int nFolder, bool fCreate);
        /// <summary>
        /// Asks the shell for folder 0x0029 using a 260-character buffer. The return value is
        /// ignored, so a failed call yields an empty string.
        /// </summary>
        private static string GetSystemDirectory()
        {
            System.Text.StringBuilder path = new System.Text.StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, 0x0029, false);
            return path.ToString();
        }
        /// <summary>
        /// Waits for a key before returning, and Main exits right after it.
        /// </summary>
        static private void vShowUsage()
        {
              Console.WriteLine("Usage : ");
              Console.WriteLine("        IxriVex <ec filename> [shut down] [any key] [erase all spi data]");
              Console.WriteLine("        ");
              Console.WriteLine("Example 1:");
              Console.WriteLine("IxriVex ec.bin ");
              Console.WriteLine("=>For flash ec.bin (only erase spi 96 K data).");
              Console.WriteLine("");
              Console.WriteLine("Example 2:");
              Console.WriteLine("IxriVex ec.bin 0 ");
              Console.WriteLine("=>For flash ec.bin and do not shut down .");
              Console.WriteLine("");
              Console.WriteLine("Example 3:");
              Console.WriteLine("IxriVex ec.bin 1 ");
              Console.WriteLine("=>For flash ec.bin and do shut down .");
              Console.WriteLine("");
              Console.WriteLine("Example 4:");
              Console.WriteLine("IxriVex ec.bin 1 1 ");
              Console.WriteLine("=>For flash ec.bin and do shut down and show any key.");
              Console.WriteLine("");
              Console.WriteLine("Example 5:");
              Console.WriteLine("IxriVex ec.bin 1 1 1 ");
              Console.WriteLine("=>For flash ec.bin and do shut down and show any key and erase all spi data.");
              Console.WriteLine("");
              Console.WriteLine("Please push any key to Exit !", filepath);
              Console.ReadKey();
        }
        /// <summary>
        /// Returns null when no manifest resource has that name; otherwise it allocates the
        /// stream's length and fills it with a single Read call.
        /// </summary>
        static byte[] ExtractResource(string filename)
        {
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            using (System.IO.Stream resFilestream = a.GetManifestResourceStream(filename))
            {
                if (resFilestream == null) return null;
                byte[] ba = new byte[resFilestream.Length];
                resFilestream.Read(ba, 0, ba.Length);
                return ba;
            }
        }
        /// <summary>
        /// The DLL goes into the system folder, while the two drivers and a second license copy go
        /// into the current directory. File.Create overwrites any existing file of the same name.
        /// </summary>
        private static void LoadResToFile()
        {       
           
            FileStream dllFile = File.Create(GetSystemDirectory()+"\\WinRing0.dll");
            dllFile.Write(Driver.WinRing0, 0, Driver.WinRing0.Length);
            dllFile.Close();

            FileStream licenseFile = File.Create(GetSystemDirectory() + "\\WinRing0.License.txt");           
            // Converts the license string by raw copy of its chars: each char becomes two UTF-16
            // bytes in the machine's byte order, so 100 chars give 200 bytes with no byte-order
            // mark.
            byte[] bytes = new byte[Driver.WinRing0_License.Length * sizeof(char)];
            Buffer.BlockCopy(Driver.WinRing0_License.ToCharArray(), 0, bytes, 0, bytes.Length);
            licenseFile.Write(bytes, 0, bytes.Length);
            licenseFile.Close();

            FileStream driverFile = File.Create("WinRing0.sys");
            driverFile.Write(Driver.WinRing01, 0, Driver.WinRing01.Length);
            driverFile.Close();

            FileStream x64DriverFile = File.Create("WinRing0x64.sys");
            x64DriverFile.Write(Driver.WinRing0x641, 0, Driver.WinRing0x641.Length);
            x64DriverFile.Close();

            FileStream localLicenseFile = File.Create("WinRing0.License.txt");
            localLicenseFile.Write(bytes, 0, bytes.Length);
            localLicenseFile.Close();
        }
        /// <summary>
        /// Removes only the current-directory copies, leaving the DLL in the system folder.
        /// Attributes are reset first so read-only files can still be deleted, and any error is
        /// ignored.
        /// </summary>
        static void erase_file()
        {
            try
            {
                if (File.Exists("WinRing0.sys")) { File.SetAttributes("WinRing0.sys", FileAttributes.Normal); File.Delete("WinRing0.sys"); }
                if (File.Exists("WinRing0x64.sys")) { File.SetAttributes("WinRing0x64.sys", FileAttributes.Normal); File.Delete("WinRing0x64.sys"); }
                if (File.Exists("WinRing0.License.txt")) { File.SetAttributes("WinRing0.License.txt", FileAttributes.Normal); File.Delete("WinRing0.License.txt"); }               
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reads index registers 5, 6 and 7 through ports 0x360/0x361 as characters. Bytes '1',
        /// '0', '2' print as "1.02".
        /// </summary>
        static void show_ec_version()
        {
            var ch1 = Convert.ToChar(RWIo.IoIndexRead(0x360, 5));
            var ch2 = Convert.ToChar(RWIo.IoIndexRead(0x360, 6));
            var ch3 = Convert.ToChar(RWIo.IoIndexRead(0x360, 7));
            var ch4 = RWIo.IoIndexRead(0x360, 8);
            Console.SetCursorPosition(0,1);
            Console.WriteLine("Current EC version {0}.{1}{2}",ch1,ch2,ch3);
        }
        /// <summary>
        /// Sends opcode 0x9F and reads three bytes in order. The nested switch names only one ID
        /// combination, and for any other ID row 3 is left blank.
        /// </summary>
        static void show_spi_id()
        {
            RWIo.vEnterFollowMode();
            RWIo.vSendSPICommand(0x9f);
            val1 = RWIo.BReadByteFromSPI();
            val2 = RWIo.BReadByteFromSPI();
            val3 = RWIo.BReadByteFromSPI();
            RWIo.vEnterFollowMode();
            Console.SetCursorPosition(0, 2);
            Console.WriteLine("SPI ROM ID1={0:X} ID2={1:X} ID3={2:X}", val1, val2, val3);
            Console.SetCursorPosition(0, 3);
            switch (val1)
            {
                case 0xc2:
                    switch (val2)
                    {
                        case 0x20:
                            switch (val3)
                            {
                                case 0x11:
                                    Console.WriteLine("MX25L1006E 1M-BIT");
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }
        static void Main(string[] args)
        {
            Console.Clear();
            if (!IsAdmin())
            {
                // Relaunches itself elevated with the user's own arguments and the marker
                // "runas", which the elevated copy drops before it reads them.
                RunAsRestart();
                Environment.Exit(0);
            }
            // Runs after the admin check, so an elevated copy never passes its own marker on as a
            // file name.
            args = Array.FindAll(args, arg => !arg.Equals("runas"));

            // Order matters here: the driver files must exist before DrvInit builds the Ols
            // instance, and erase_file removes the local copies only after that.
            LoadResToFile();
            RWIo.DrvInit();
            erase_file();
            Console.SetCursorPosition(0,0);
            Console.WriteLine("Ixtelin Flash Utility Version : 0.02");                        
            show_ec_version();
            // With no arguments the usage text appears below the EC version, and the process exits
            // with code 0.
            if (args.Length == 0)
            {
                vShowUsage();
                Environment.Exit(0);
            }
            else
            {
                if (args.Length >= 1)
                {
                    filepath = args[0];
                }
                if (args.Length >= 2)
                {
                    if (args[1] == "1") { shut_down = true; }
                }
                if (args.Length >= 3)
                {
                    if (args[2] == "1") { anykey = true; }
                }
                if (args.Length >= 4)
                {
                    if (args[3] == "1") { allerase = true; }
                }

            }


            // Runs the same enable sequence as the flash path, then the teardown, with 200 ms
            // after the write-enable handshake and 300 ms after Disable_EC_Flash.
            if (GetSpiid)
            {
                RWIo.DisableIrq1();
                RWIo.DisableIrq12();
                RWIo.Enable_EC_Flash();
                RWIo.EC_Write_Enable();
                Thread.Sleep(200);
                show_spi_id();
                RWIo.vExitFollowMode();
                RWIo.EC_Exit_Idle();
                RWIo.Disable_EC_Flash();
                Thread.Sleep(300);
            }


            if (filepath != "")
            {
                try
                {
                    UInt32 i;
                    UInt32 length = 0x20000;
                    FileStream files;
                    // Prefilling with 0xFF means bytes past the end of a short image are
                    // programmed as 0xFF.
                    for (Int32 j = 0; j < (0x20000 * 64); j++)
                    {
                        filebuf[j] = 0xff;
                    }
                    using (files = File.OpenRead(filepath))
                    {
                        // A file longer than the buffer makes Read throw, and the catch below
                        // reports that as an open failure.
                        files.Read(filebuf, 0, (int)files.Length);
                    }


                    // Before flash access, keyboard and mouse IRQs are masked, the PM1 ports are
                    // mapped, and the EC must answer the write-enable handshake.
                    RWIo.DisableIrq1();
                    RWIo.DisableIrq12();
                    RWIo.Enable_EC_Flash();
                    RWIo.EC_Write_Enable();
                    Thread.Sleep(200);
                    show_spi_id();
                    // Sends opcode 0x06, the standard SPI write-enable, then 0x60 to erase the
                    // whole chip, then reads status through 0x05 until bit 0, the busy bit,
                    // clears. Length stays 0x20000, so programming and verify cover 128 KiB.
                    if (allerase == true)
                    {
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(6);
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x60);
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(5);
                        do
                        {
                        } while ((RWIo.BReadByteFromSPI() & 1) == 1);
                        RWIo.vEnterFollowMode();
                    }
                    else
                    {
                        // 0x18000 is 96 KiB, erased as 24 sectors of 0x1000 bytes with opcode
                        // 0x20. The last sector, i = 0x17000, is addressed as bytes 0x01, 0x70,
                        // 0x00.
                        length = 0x18000;
                        for (i = 0; i < length; i += 0x1000)
                        {
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(6);
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(0x20);
                            RWIo.vSendSPIByte((byte)((i & 0xff0000) >> 16));
                            RWIo.vSendSPIByte((byte)((i & 0xff00) >> 8));
                            RWIo.vSendSPIByte((byte)((i & 0xff) >> 0));
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(5);
                            do
                            {
                            } while ((RWIo.BReadByteFromSPI() & 1) == 1);
                            RWIo.vEnterFollowMode();
                            // i is always a multiple of 0x1000 here, so every sector updates the
                            // line: i = 0xC000 shows 50%.
                            if ((i % 0x1000) == 0)
                            {
                                Console.SetCursorPosition(0, 4);
                                Console.Write("Erase ............" + (i * 100 / length) + "%");
                            }
                        }
                    }
                    Console.SetCursorPosition(0, 4);
                    Console.Write("Erase ............" + 100 + "%");
                    // Programs length/256 pages, which is 384 for 96 KiB and 512 for 128 KiB. Each
                    // page needs its own write enable (0x06) and its own busy poll after opcode
                    // 0x02.
                    for (i = 0; i < length; i += 256)
                    {
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x06);
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x02);
                        RWIo.vSendSPIByte((byte)((i & 0xff0000) >> 16));
                        RWIo.vSendSPIByte((byte)((i & 0xff00) >> 8));
                        RWIo.vSendSPIByte((byte)((i & 0xff) >> 0));
                        for (int j = 0; j < 256; j++)
                        {
                            RWIo.vSendSPIByte(filebuf[i + j]);
                        }
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(5);
                        do
                        {
                        } while ((RWIo.BReadByteFromSPI() & 1) == 1);
                        RWIo.vEnterFollowMode();
                        // Updates the line every 16 pages, when i reaches a 0x1000 boundary.
                        if ((i % 0x1000) == 0)
                        {
                            Console.SetCursorPosition(0, 5);
                            Console.Write("Program ............" + (i * 100 / length) + "%");
                        }
                    }

                    Console.SetCursorPosition(0, 5);
                    Console.Write("Program ............" + 100 + "%");
                    // Opcode 0x0B with a zero address and one dummy byte starts a single streamed
                    // read, and each BReadByteFromSPI returns the next byte. The loop stops at the
                    // first mismatch, and verifyfail then suppresses both the 100% line and the
                    // success message.
                    if (verify == true)
                    {
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x0b);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);
                        for (i = 0; i < length; i++)
                        {
                            if (RWIo.BReadByteFromSPI() != filebuf[i])
                            {
                                Console.Write(".......Fail\r\n");
                                verifyfail = true;
                                break;
                            }
                            if (((i) % 0x1000) == 0)
                            {
                                Console.SetCursorPosition(0, 6);
                                Console.Write("Verify ............" + (i * 100 / length) + "%");
                            }
                        }
                        if (verifyfail == false)
                        {
                            Console.SetCursorPosition(0, 6);
                            Console.Write("Verify ............100%");
                        }
                    }
                    // Teardown mirrors setup: leave follow mode, release the EC from idle, move
                    // the PM1 ports back, then pause 300 ms.
                    RWIo.vEnterFollowMode();
                    RWIo.vExitFollowMode();
                    RWIo.EC_Exit_Idle();
                    RWIo.Disable_EC_Flash();
                    Thread.Sleep(300);
                    Console.SetCursorPosition(0,7);
                    if (!verifyfail)
                    {
                        Console.WriteLine("Update {0} file ok!", filepath);
                    }

                }
                catch
                {
                    // Any exception anywhere in the flash path, including the hardware steps, is
                    // reported with this same open-failure message.
                    Console.WriteLine("Open {0} fail !", filepath);
                }

            }

            // Second cleanup, in case the driver files were recreated or left behind during the
            // run.
            erase_file();

            if (anykey == true)
            {
                Console.WriteLine("Please push any key to Exit !", filepath);
                Console.ReadKey();
            }
            // EWX_POWEROFF | EWX_FORCE is 0x0C, a forced power-off.
            if (shut_down == true)
            {
                DoExitWin(EWX_POWEROFF | EWX_FORCE);

            }
            // Every path that reaches this line exits with code 1, whether verify passed or
            // failed.
            Environment.Exit(1);

        }
        /// <summary>
        /// Opens the process token, looks up the shutdown privilege's LUID, enables it, then calls
        /// ExitWindowsEx. Only the ExitWindowsEx result is returned.
        /// </summary>
        static bool DoExitWin(int DoFlag)
        {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            ok = ExitWindowsEx(DoFlag, 0);
            return ok;
        }
        /// <summary>
        /// On the Win32Windows platform there are no user roles to check, so it returns true.
        /// </summary>
        private static bool IsAdmin()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
            {
                return true;
            }
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Returns false without relaunching when "runas" is already among the arguments, so an
        /// elevated copy that still lacks rights cannot relaunch itself again.
        /// </summary>
        private static bool RunAsRestart()
        {
            String[] args = Environment.GetCommandLineArgs();
            for (Int32 i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("runas"))
                {
                    return false;
                }
            }
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = Assembly.GetExecutingAssembly().Location;
            startInfo.Verb = "runas";
            // Join starts at index 1 to skip the executable path and quotes each argument: {exe,
            // ec.bin, 1} becomes "ec.bin" "1" runas, each value in quotes.
            startInfo.Arguments = String.Join(" ", Array.ConvertAll(args, arg => "\"" + arg + "\""), 1, args.Length - 1) + " runas";
            try
            {
                // If the start throws, for example when the elevation prompt is declined, the
                // method returns false, and Main exits either way.
                Process.Start(startInfo);
            }
            catch
            {

                return false;
            }
            return true;
        }
    }

}
