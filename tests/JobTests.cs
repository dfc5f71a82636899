/*
 * Runs the built program end to end in a fresh temporary folder, then checks its exit code, the
 * bytes in the folder's <port>.received file and its timestamped log. NewFolder copies the exe and
 * a config into the folder, and Start or Run launch it through the serial-device program with that
 * folder as working directory, so both files are read from there. Error-box tests poll for the
 * dialog with xdotool and dismiss it so the process can exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CalibFromSettings.Tests
{
    /// <summary>
    /// Runs the built program under mono as its users run it, in a new folder holding the exe and its config.
    /// </summary>
    public class JobTests
    {
        private static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the build output, so this path holds only while the output folder
        /// stays that deep.
        /// </summary>
        private static readonly string serialDevice = Path.GetFullPath(Path.Combine(built, "../../../../stubs/serial-device"));
        private const string logFile = "calib_from_settings.txt";

        private static string NewFolder(string appSettings = null)
        {
            // A random name per call keeps runs from seeing each other's log or received files.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(built, "CalibFromSettings.exe"), Path.Combine(folder, "CalibFromSettings.exe"));
            string config = Path.Combine(folder, "CalibFromSettings.exe.config");
            // Given entries replace the whole appSettings section, so any key not passed is
            // absent, which the second config case relies on.
            if (appSettings == null)
                File.Copy(Path.Combine(built, "CalibFromSettings.exe.config"), config);
            else
                File.WriteAllText(config, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
            return folder;
        }

        /// <summary>
        /// Starts the program with the stand-in device at devicePort.
        /// </summary>
        private static Process Start(string folder, string devicePort, string args)
        {
            // The port name goes first and the whole mono command line after it; args is one
            // unquoted string, so its spaces split it into separate arguments.
            ProcessStartInfo info = new ProcessStartInfo(serialDevice, devicePort + " mono CalibFromSettings.exe " + args);
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        private static int Run(string folder, string devicePort, string args)
        {
            Process program = Start(folder, devicePort, args);
            Assert.True(program.WaitForExit(60000));
            return program.ExitCode;
        }

        private static int Xdotool(string args)
        {
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            xdotool.WaitForExit();
            return xdotool.ExitCode;
        }

        [Fact]
        public void CalibrateSendsTheWidthToTheModesPortAndLogsTheRun()
        {
            string folder = NewFolder();
            // Every nonblank line must carry the timestamp prefix and the first must be the start
            // banner, so this older line must be gone after the run.
            File.WriteAllText(Path.Combine(folder, logFile), "line of an older run\n");
            Assert.Equal(0, Run(folder, "COM3", "1280 0"));
            // Width 1280 with 0 reached COM3 as ACA1280-END; below, 800 with 1 reaches COM4 as
            // ACA0800-END, padded to four digits.
            Assert.Equal("ACA1280-END", File.ReadAllText(Path.Combine(folder, "COM3.received")));
            string[] log = File.ReadAllLines(Path.Combine(folder, logFile)).Where(line => line != "").ToArray();
            Assert.All(log, line => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \(GMT\)\] ", line));
            Assert.EndsWith("program starts ***", log.First());
            Assert.Contains(log, line => line.EndsWith("Serial port was closed successfully"));
            Assert.EndsWith("program EXITS ***", log.Last());

            folder = NewFolder();
            Assert.Equal(0, Run(folder, "COM4", "800 1"));
            Assert.Equal("ACA0800-END", File.ReadAllText(Path.Combine(folder, "COM4.received")));
        }

        [Theory]
        [InlineData("1280")]
        [InlineData("1281 0")]
        [InlineData("abc 0")]
        [InlineData("1280 2")]
        public void WrongArgumentsShowAnErrorBoxAndExitMinusOne(string args)
        {
            string folder = NewFolder();
            Process program = Start(folder, "COM3", args);
            bool shown = false;
            // Polls every half second for up to 120 rounds, about a minute, pressing Return
            // whenever a window titled exactly Error is found.
            for (int i = 0; i < 120 && !program.WaitForExit(500); i++)
            {
                if (Xdotool("search --name ^Error$") == 0)
                {
                    shown = true;
                    Xdotool("key Return");
                }
            }
            Assert.True(shown);
            // The program's -1 shows up as 255, since only the low eight bits of the exit status
            // reach the parent.
            Assert.Equal(255, program.ExitCode);
            Assert.False(File.Exists(Path.Combine(folder, logFile)));
        }

        [Theory]
        [InlineData("<add key=\"serialPortNameAdvantech\" value=\"/dev/x\" />", "it must start with \"COM\"")]
        [InlineData("<add key=\"serialPortNameCongatec\" value=\"COM3\" />", "\"serialPortNameAdvantech\" key")]
        [InlineData("<add key=\"serialPortNameAdvantech\" value=\"COM9\" />", "Error when trying to open the Serial Port COM9")]
        public void ConfigAndPortErrorsStopTheRunCleanly(string appSettings, string message)
        {
            string folder = NewFolder(appSettings);
            Assert.Equal(0, Run(folder, "COM3", "1280 0"));
            // The received file exists but stays empty, since these errors stop the run before
            // anything is sent.
            Assert.Equal("", File.ReadAllText(Path.Combine(folder, "COM3.received")));
            string log = File.ReadAllText(Path.Combine(folder, logFile));
            Assert.Contains(message, log);
            Assert.EndsWith("program EXITS ***", log.TrimEnd());
        }
    }
}
