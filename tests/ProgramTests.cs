using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IxriVex.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from seeing each other's images, ROM files or
        /// extracted driver files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ixrivex-" + Guid.NewGuid().ToString("N"));
        string Rom => Path.Combine(folder, "test.rom");
        const string PowerOff = "Windows was asked to end the session with flags";

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Starts IxriVex.exe under mono as the README does, in the test's own folder, and gives it
        // the input text before closing its standard input.
        (string output, int exitCode) Run(string arguments, string input = "", string pm1Pending = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxriVex.exe");
            // Only the exe path is quoted; the arguments are passed on as given, so several flags
            // go in one space-separated string.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Lets the program's file names resolve under mono regardless of case or path
            // separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["STANDIN_SPI_ROM"] = Rom;
            if (pm1Pending != null)
            {
                start.EnvironmentVariables["STANDIN_PM1_PENDING"] = pm1Pending;
            }
            using (var process = Process.Start(start))
            {
                // Reading starts before any input is written, so a child that fills the output
                // pipe cannot block while the test waits.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // After the one-minute limit the process is killed, and the second wait makes
                // ExitCode readable either way.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                process.WaitForExit();
                return (output.Result, process.ExitCode);
            }
        }

        [Fact]
        public void StartWithoutArgumentsShowsVersionsAndUsage()
        {
            var (output, exitCode) = Run("");

            Assert.Contains("Ixtelin Flash Utility Version : 0.02", output);
            Assert.Contains("Current EC version 1.02", output);
            Assert.Contains("IxriVex <ec filename> [shut down] [any key] [erase all spi data]", output);
            Assert.Equal(0, exitCode);
            // Of the driver files, only WinRing0.dll is expected to be left in the working folder
            // after a run.
            Assert.True(File.Exists(Path.Combine(folder, "WinRing0.dll")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0.sys")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0x64.sys")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0.License.txt")));
        }

        /// <summary>
        /// Byte i is (i*7 + seed + i/256) mod 256. Since 7*256 is a multiple of 256, the i&gt;&gt;8
        /// term is what makes pages differ: with seed 1, bytes 0 and 256 are 0x01 and 0x02.
        /// </summary>
        static byte[] Pattern(int length, int seed)
        {
            var data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)(i * 7 + seed + (i >> 8));
            }
            return data;
        }

        [Fact]
        public void FlashProgramsTheFirst96KiBAndKeepsTheRest()
        {
            byte[] image = Pattern(0x20000, 1);
            byte[] old = Pattern(0x20000, 2);
            File.WriteAllBytes(Path.Combine(folder, "ec.bin"), image);
            File.WriteAllBytes(Rom, old);

            var (output, exitCode) = Run("ec.bin");

            Assert.Contains("SPI ROM ID1=C2 ID2=20 ID3=11", output);
            Assert.Contains("MX25L1006E 1M-BIT", output);
            Assert.Contains("Erase ............100%", output);
            Assert.Contains("Program ............100%", output);
            Assert.Contains("Verify ............100%", output);
            Assert.Contains("Update ec.bin file ok!", output);
            // A successful update ends with exit code 1, as the other flashing tests also expect.
            Assert.Equal(1, exitCode);
            byte[] rom = File.ReadAllBytes(Rom);
            // 0x18000 bytes is 96 KiB: the image is written only that far, and the old pattern
            // must survive above it.
            Assert.Equal(image.Take(0x18000), rom.Take(0x18000));
            Assert.Equal(old.Skip(0x18000), rom.Skip(0x18000));
            Assert.DoesNotContain("Please push any key to Exit !", output);
            Assert.DoesNotContain(PowerOff, output);
        }

        [Fact]
        public void FlashDrainsAnUnreadEcReplyBeforeTheFirstCommand()
        {
            byte[] image = Pattern(0x1000, 7);
            File.WriteAllBytes(Path.Combine(folder, "ec.bin"), image);

            // AA is a reply the EC has left unread on PM1 before the program starts; the flash
            // must still produce the exact image.
            var (output, _) = Run("ec.bin", pm1Pending: "AA");

            Assert.Contains("Update ec.bin file ok!", output);
            Assert.Equal(image, File.ReadAllBytes(Rom).Take(image.Length));
        }

        [Fact]
        public void EraseAllLeavesErasedFlashPastTheImage()
        {
            byte[] image = Pattern(0x9000, 3);
            File.WriteAllBytes(Path.Combine(folder, "ec.bin"), image);
            File.WriteAllBytes(Rom, Pattern(0x20000, 4));

            // The fourth argument is the erase-all flag, so every byte past the 0x9000-byte image
            // must read 0xFF.
            var (output, _) = Run("ec.bin 0 0 1");

            Assert.Contains("Update ec.bin file ok!", output);
            Assert.Equal(image.Concat(Enumerable.Repeat((byte)0xFF, 0x20000 - image.Length)), File.ReadAllBytes(Rom));
        }

        [Fact]
        public void ShutDownAsksWindowsToPowerOffAfterTheUpdate()
        {
            File.WriteAllBytes(Path.Combine(folder, "ec.bin"), Pattern(0x1000, 5));

            var (output, exitCode) = Run("ec.bin 1");

            Assert.Contains("Update ec.bin file ok!", output);
            // The power-off request carries flags 0x0000000C and must come after the success
            // message.
            Assert.Contains(PowerOff + " 0x0000000C", output);
            Assert.True(output.IndexOf("Update ec.bin file ok!") < output.IndexOf(PowerOff));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void AnyKeyWaitsForAKeyAfterTheUpdate()
        {
            File.WriteAllBytes(Path.Combine(folder, "ec.bin"), Pattern(0x1000, 6));

            // The k on standard input is the key the program waits for before it exits.
            var (output, exitCode) = Run("ec.bin 0 1", "k");

            Assert.Contains("Please push any key to Exit !", output.Substring(output.IndexOf("Update ec.bin file ok!")));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void MissingImageIsReported()
        {
            var (output, _) = Run("missing.bin");

            Assert.Contains("Open missing.bin fail !", output);
        }
    }
}
