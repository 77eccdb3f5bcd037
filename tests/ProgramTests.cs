using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxriVex.Tests
{
    public class ProgramTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ixrivex-" + Guid.NewGuid().ToString("N"));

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
        (string output, int exitCode) Run(string arguments, string input = "")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxriVex.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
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
            Assert.True(File.Exists(Path.Combine(folder, "WinRing0.dll")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0.sys")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0x64.sys")));
            Assert.False(File.Exists(Path.Combine(folder, "WinRing0.License.txt")));
        }
    }
}
