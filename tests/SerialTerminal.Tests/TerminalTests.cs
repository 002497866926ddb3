/*
 * These tests drive the terminal end to end, each case through Run: it starts the
 * stubs/serial-device script in a fresh temporary folder, with the socat address in DEVICE, types
 * the given lines and then closes input. Each test then checks the printed text, the exit code and
 * the log file the terminal left in that folder. With the PIPE address, whatever the terminal
 * writes to COM3 comes straight back as the reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NorriLin.SerialTerminal.Tests
{
    /// <summary>
    /// Runs SerialTerminal.exe from its build output under Mono, on the stubs/ device stand-in at
    /// ./COM3, with typed lines on standard input.
    /// </summary>
    public class TerminalTests
    {
        /// <summary>
        /// Passed as DEVICE, so the device side echoes each command back, which is why replies
        /// below equal what was typed.
        /// </summary>
        const string Loopback = "PIPE";
        static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Five levels above the build output is taken as the repository root, where stubs/ lives.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Finds the terminal's build output by swapping the test project path for the source
        /// project path inside this test's own output folder.
        /// </summary>
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory.Replace("tests/SerialTerminal.Tests", "src/NorriLin/SerialTerminal"), "SerialTerminal.exe");

        /// <summary>
        /// Types the lines into the terminal, run in a new folder whose ./COM3 has the socat address
        /// device at its other end, and returns what it printed, its exit code and its log.
        /// </summary>
        static (string Output, int ExitCode, string Log) Run(string device, params string[] lines)
        {
            // A new random folder per run keeps each test's COM3 link and log apart from other
            // runs.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var start = new ProcessStartInfo("bash", $"\"{Root}/stubs/serial-device\" COM3 mono \"{Exe}\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["DEVICE"] = device;

            using (var terminal = Process.Start(start))
            {
                // Reading starts before any input is written, so a full output pipe cannot block
                // the terminal while the test is still writing.
                var output = terminal.StandardOutput.ReadToEndAsync();
                // Lines are joined with a bare newline rather than NL, matching what a typed line
                // sends.
                terminal.StandardInput.Write(string.Join("\n", lines) + "\n");
                // Closing input gives the terminal end of file once the typed lines run out, as in
                // the fatal-error case, which types no exit.
                terminal.StandardInput.Close();

                if (!terminal.WaitForExit(60000))
                {
                    // Kills the children of the bash process, so the device stub and Mono do not
                    // outlive a test that hung.
                    Process.Start("pkill", $"-P {terminal.Id}").WaitForExit();
                    Assert.Fail("The terminal did not exit within a minute");
                }

                string log = Path.Combine(folder, "SerialTerminal_Console_Log.txt");
                // A run that never wrote a log returns an empty string, so log assertions fail
                // instead of throwing.
                return (output.Result, terminal.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }

        [Fact]
        public void StartOpensThePortFromEmbeddedReferencesAndExitCloses()
        {
            // Port 3 is typed as a bare number and logged as COM3. The empty line is typed after
            // the baud rate and before exit.
            var run = Run(Loopback, "3", "9600", "", "exit");

            Assert.Contains("* Serial Terminal V 1.0.0" + NL, run.Output);
            Assert.Contains("Available Serial Ports on this System:", run.Output);
            Assert.Contains("COM Port: Baud Rate: Serial connection successfully opened" + NL, run.Output);
            Assert.Contains("<notify> Serial connection opened on COM3 at 9600 baud", run.Log);
            Assert.Contains("<notify> Timeout is 100 ms", run.Log);
            Assert.Contains("<notify> Closing terminal", run.Log);
            Assert.Equal(0, run.ExitCode);
            // The referenced assembly must not sit next to the exe, so the run above relied on
            // references embedded in it.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Exe), "NorriLin.DeviceManagement.dll")));
        }

        [Fact]
        public void TypedComPrefixIsKeptAndAnInvalidBaudRateIsAskedAgain()
        {
            var run = Run(Loopback, "COM3", "fast", "9600", "exit");

            Assert.Contains("Baud Rate: Baud rate must be a valid integer" + NL + "Baud Rate: Serial connection successfully opened", run.Output);
            Assert.Contains("opened on COM3 at 9600 baud", run.Log);
        }

        [Fact]
        public void PortThatCannotBeOpenedIsFatal()
        {
            // Port 9 does not exist, and no exit follows, so the terminal must stop by itself with
            // exit code 1.
            var run = Run(Loopback, "9", "9600");

            Assert.Contains("Fatal Error: " + NL, run.Output);
            Assert.Contains("Depth (0):", run.Output);
            Assert.EndsWith("Press any key to exit." + NL, run.Output);
            Assert.DoesNotContain("successfully opened", run.Output);
            Assert.Equal(1, run.ExitCode);
        }

        [Fact]
        public void RawCommandPrintsTheReplyAndLogsTheTransaction()
        {
            var run = Run(Loopback, "3", "9600", "ve", "exit");

            Assert.Contains("successfully opened" + NL + "ve" + NL, run.Output);
            Assert.Contains("<tx> ve [", run.Log);
            Assert.Contains("<rx> ve [", run.Log);
        }

        [Fact]
        public void EveryReplyLineIsPrinted()
        {
            // This device command makes every reply arrive twice, so both copies of ve must be
            // printed.
            var run = Run(@"SYSTEM:""perl -pe 'BEGIN{$/=qq(\r);$|=1}$_.=$_'""", "3", "9600", "ve", "exit");

            Assert.Contains("successfully opened" + NL + "ve" + NL + "ve" + NL, run.Output);
        }

        [Fact]
        public void SilentDeviceGivesNoResponseAndTheDumpGoesOn()
        {
            // The device swallows all input and never answers. A 10 ms timeout keeps the many
            // unanswered dump reads short.
            var run = Run("SYSTEM:cat>/dev/null", "3", "9600", "set timeout 10", "ve", "dump all X", "exit");

            Assert.Contains("Timeout set to 10ms" + NL + "<no response>" + NL, run.Output);
            // One no-response comes from the ve line, and the remaining count is what dump all
            // must still produce when nothing answers.
            Assert.Equal(1 + 202 + 12, Regex.Matches(run.Output, "<no response>").Count);
            Assert.Contains("Finished dumping configuration for device: X", run.Output);
        }

        [Fact]
        public void HelpPrintsTheHelpTextAndGoesOn()
        {
            var run = Run(Loopback, "3", "9600", "HELP", "get timeout", "exit");

            Assert.Contains("dump all <device>", run.Output);
            Assert.Contains("Any other line is sent to the device as typed", run.Output);
            Assert.Contains("Timeout is 100ms", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void TimeoutIsShownSetAndAnInvalidOneRefused()
        {
            var run = Run(Loopback, "3", "9600", "get timeout", "set timeout 250", "set timeout 25x", "get timeout", "exit");

            Assert.Contains("Timeout is 100ms" + NL + "Timeout set to 250ms" + NL + "Invalid timeout: 25x" + NL + "Timeout is 250ms" + NL, run.Output);
            Assert.Contains("<notify> Timeout set to 250 ms", run.Log);
        }

        [Fact]
        public void DumpAllReadsTheDeviceRegistersAndTables()
        {
            var run = Run(Loopback, "3", "9600", "dump all X", "exit");

            // Each dump command is the device name plus a suffix, and the loopback echoes it back
            // unchanged.
            Assert.Contains("Dumping configuration for device: X" + NL + "X" + NL + "Xve" + NL + "X$$R1" + NL, run.Output);
            Assert.Equal(200, Regex.Matches(run.Output, @"^X\$\$R\d+$", RegexOptions.Multiline).Count);
            Assert.Contains("X$$R200" + NL + "X??M*" + NL, run.Output);
            Assert.Contains("Xqmfgv" + NL + "Finished dumping configuration for device: X" + NL, run.Output);
            Assert.Contains("<notify> Finished dumping configuration for device: X", run.Log);
        }

        [Fact]
        public void ClearLogEmptiesTheLog()
        {
            var run = Run(Loopback, "3", "9600", "ve", "clear log", "exit");

            Assert.Contains("Log cleared.", run.Output);
            // The log must begin with the closing entry, so everything written before clear log is
            // gone.
            Assert.StartsWith("<notify> Closing terminal", run.Log);
        }
    }
}
