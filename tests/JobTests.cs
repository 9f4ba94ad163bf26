/*
 * Runs the built program under mono against a Python script that answers as the controller, and
 * checks both what the program prints and what the script reports receiving. Run starts the
 * script, reads the device path it prints first, runs one command, then stops the script and
 * collects both outputs. The last test calls USB.receivePacket directly on a plain file.
 */
using PROTOCOL;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace X360_Controller.Tests
{
    /// <summary>
    /// Runs the built program against stubs/quad_remote.py, one job at a time.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Resolved four directories up from the test output directory.
        /// </summary>
        private static readonly string StandIn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/quad_remote.py"));
        /// <summary>
        /// The assembly holding Global is the program itself, so this is the path mono runs.
        /// </summary>
        private static readonly string Tool = typeof(Global).Assembly.Location;

        private static Process Start(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Starts the stand-in with its arguments, runs the program's command against it and
        /// returns what the program and then the stand-in printed.
        /// </summary>
        private static string[] Run(string standInArguments, string command)
        {
            Process standIn = Start("python3", "\"" + StandIn + "\" " + standInArguments);
            // The script's first output line is the device path, which is passed to the program as
            // its DEVICE argument.
            string device = standIn.StandardOutput.ReadLine();
            Process program = Start("mono", "\"" + Tool + "\" " + device + " " + command);
            // Reading all output before WaitForExit keeps a full pipe from blocking the child
            // process.
            string printed = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            // The stand-in serves until it is stopped: give it time to print what it has read.
            standIn.WaitForExit(500);
            standIn.Kill();
            // The script's output is read after Kill, so only what it had already written is
            // returned.
            return new[] { printed, standIn.StandardOutput.ReadToEnd() };
        }

        [Fact]
        public void ModelIsReadFromTheController()
        {
            Assert.Contains("Model: Q" + Environment.NewLine, Run("--model Q", "model")[0]);
        }

        [Fact]
        public void VersionIsReadByItsFlag()
        {
            const string versions = "--model Q 1.2.3 2.0 1.5.0";
            Assert.Contains("Version: 1.2.3" + Environment.NewLine, Run(versions, "version 0")[0]);
            Assert.Contains("Version: 2.0" + Environment.NewLine, Run(versions, "version 1")[0]);
            Assert.Contains("Version: 1.5" + Environment.NewLine, Run(versions, "version 2")[0]);
            // The script is given three versions, so flag 3 gets no answer. The program is
            // expected to report a timeout and still print an empty version.
            string unanswered = Run(versions, "version 3")[0];
            Assert.Contains("Method timed out.", unanswered);
            Assert.Contains("Version: " + Environment.NewLine, unanswered);
        }

        [Fact]
        public void BootloaderModeIsSet()
        {
            string received = Run("--model Q", "bootloader")[1];
            Assert.Contains("bootloader mode", received);
            Assert.DoesNotContain("bad frame", received);
        }

        [Fact]
        public void FileIsWrittenInBlocks()
        {
            string input = Path.GetTempFileName();
            string saved = Path.GetTempFileName();
            byte[] data = new byte[120];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(input, data);

            string received = Run("--model Q --save \"" + saved + "\"", "update \"" + input + "\"")[1];
            // The script prints one line per message. The 120 bytes must arrive as two 54-byte
            // blocks and one 12-byte block, and the saved file must match the input byte for byte.
            Assert.Equal(new[] { "burn start", "transfer start", "data 54", "data 54", "data 12", "transfer end", "burn end" },
                received.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(data, File.ReadAllBytes(saved));
        }

        [Fact]
        public void UsageErrorExitsWithOne()
        {
            // version without its FLAG fails the argument check before the device path is opened.
            Process program = Start("mono", "\"" + Tool + "\" /dev/null version");
            Assert.StartsWith("usage:", program.StandardOutput.ReadToEnd());
            program.WaitForExit();
            Assert.Equal(1, program.ExitCode);
        }

        [Fact]
        public async Task ReceiveStopsAtTheEndOfTheStream()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[10]);
            using (FileStream stream = File.OpenRead(path))
            {
                UInt32 read = 0;
                Task receive = Task.Run(() => USB.receivePacket(stream.SafeFileHandle, new byte[65], 65, ref read, true));
                // WhenAny returns the receive task itself only if it finished within five seconds.
                // The read must stop at the end of the 10-byte file rather than wait for 65 bytes.
                Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
                Assert.Equal(10u, read);
            }
        }
    }
}
