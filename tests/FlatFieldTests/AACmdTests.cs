using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FlatFieldTests
{
    // AACmd run as its user runs it: the built program in a fresh working folder, its devices from the FTD2XX_NET stand-in.
    public class AACmdTests
    {
        /// <summary>
        /// Each entry pairs a port with a product ID. COM8 has an empty ID, and the device listing
        /// must leave it out.
        /// </summary>
        private const string Devices = "COM5=99,COM6=19,COM8=";

        public static string Run(string program, string devices, string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["FTD2XX_DEVICES"] = devices;
            using var process = Process.Start(start);
            // Reading standard output to the end before WaitForExit keeps a full output pipe from
            // blocking the child while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // No line break comes before "exit", so the expected text ends as "...\r\nexit 0".
            return output + "exit " + process.ExitCode;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string AACmd(params string[] args) => Run("AACmd", Devices, NewFolder(), args);

        [Fact]
        public void ListsTheFlatFieldersByProductAndPort()
        {
            string output = AACmd("A");
            Assert.Contains("2 Minotro Device(s) Found:\nFlip_Flat on COM5,\nFlat_Man on COM6,\n", output);
            Assert.DoesNotContain("COM8", output);
            // With an empty device list the same command reports that nothing was found.
            Assert.Contains("No Devices Found", Run("AACmd", "", NewFolder(), "A"));
        }

        [Fact]
        public void OpensAndClosesTheCover()
        {
            Assert.EndsWith("Flip-Flat open.\r\nexit 0", AACmd("5", "S", "O"));
            // Commands after the port run in order, so opening and then closing in one run leaves
            // the cover closed.
            Assert.EndsWith("Flip-Flat closed.\r\nexit 0", AACmd("5", "S", "O", "C"));
        }

        [Fact]
        public void LightOnClosesAnOpenCoverFirst()
        {
            string output = AACmd("5", "B128", "O", "L");
            Assert.Contains("Turning on Light.\r\nFlip-Flat not closed.\r\nClosing Flip-Flat.\r\nFlip-Flat closed.\r\nLight is on at brightness: 128\r\n", output);
        }

        [Fact]
        public void LightOffWaitsUntilTheLightIsOff()
        {
            Assert.EndsWith("Light is off.\r\nexit 0", AACmd("6", "S", "L", "D"));
        }

        [Fact]
        public void SetsBrightnessClampedAndReadsItBack()
        {
            // A requested brightness of 300 is clamped to 255, and reading it back gives 255.
            string output = AACmd("6", "B300", "G");
            Assert.Contains("Set brightness to (0-255): 255\r\nBrightness is 255\r\n", output);
        }

        [Fact]
        public void ReportsFirmwareProductAndVersion()
        {
            string output = AACmd("5", "F", "P", "V");
            // The expected text has the product ID joined straight onto the version line, with no
            // line end between them.
            Assert.Contains("Firmware Version: 2.1.3\r\nProductID: 99AACmd Version: 1.0.0.0\r\n", output);
        }

        [Fact]
        public void AppendsEachReportButASilentOneToTheLog()
        {
            string folder = NewFolder();
            string log = Path.Combine(folder, "FFLog.txt");
            // The log already holds a line, to show that runs append to it and don't replace it.
            File.WriteAllText(log, "earlier\r\n");
            Run("AACmd", Devices, folder, "5", "G");
            Run("AACmd", Devices, folder, "6", "S", "G");
            string text = File.ReadAllText(log);
            // Each logged run starts with a blank line and then the header, right after the text
            // already there.
            Assert.StartsWith("earlier\r\n\r\nMinotro Astro Flip-Flat/Flat-Man Controller\r\n", text);
            Assert.Contains("COMPORT:5\r\nBrightness is 0\r\n", text);
            // The second run includes "S", and nothing from it reaches the log.
            Assert.DoesNotContain("COMPORT:6", text);
        }

        [Fact]
        public void ReportsTheErrorsItChecks()
        {
            // The runs go in parallel, each in its own folder, and the results are read in array
            // order, so output[i] belongs to the i-th case.
            var runs = new[]
            {
                Task.Run(() => AACmd(new string[0])),
                Task.Run(() => AACmd("Q")),
                Task.Run(() => AACmd("7", "G")),
                Task.Run(() => AACmd("5", "X")),
                Task.Run(() => AACmd("5", "B")),
                Task.Run(() => AACmd("6", "O")),
            };
            string[] output = runs.Select(r => r.Result).ToArray();
            Assert.Equal("WARNING No COM port\r\n specified or incorrect format.\r\n\nexit 255", output[0]);
            Assert.StartsWith("Q WARNING No COM port specified \r\nor incorrect format.\r\n", output[1]);
            // Port 7 is not in Devices, so AACmd exits with 255.
            Assert.Equal("No AA device on COM7\nexit 255", output[2]);
            Assert.Contains("X Command not recognized\r\n", output[3]);
            Assert.Contains("WARNING\r\n", output[4]);
            Assert.EndsWith("exit 255", output[4]);
            // Port 6 holds a Flat_Man, which has no cover to open.
            Assert.Contains("This product is not motorized\r\n", output[5]);
        }
    }
}
