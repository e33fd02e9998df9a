/*
 * Runs integration tests against the real audit logger and scale auto-detector, using the file
 * system and mounts. The audit test writes an entry for today and purges an old file. It then
 * blocks the log directory by putting a file in its place and checks that entries go to the temp
 * fallback. The detection test bind-mounts a socat pty over the first listed port and streams
 * ASCII weight lines. It expects auto-detection to report that port at 9600 baud.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeighingScale.Services;
using Xunit;

namespace WeighingScale.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AuditLogWritesTheDaysFileAndPurgesOldOnes()
        {
            string dir = AuditLogger.GetAuditLogDirectory();
            string today = Path.Combine(dir, $"Weighing_Audit_{DateTime.Now:yyyyMMdd}.log");
            string old = Path.Combine(dir, "Weighing_Audit_20000101.log");
            File.WriteAllText(old, "");
            // The file is dated 20 days back, so purging with a 10-day limit must remove it.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-20));

            AuditLogger.LogWeighingEvent("TARE", 1.5m, "kg", "101", "Apples", 180m, "Stable", "Jar");
            AuditLogger.PurgeOldLogs(10);

            Assert.False(File.Exists(old));
            // The format is checked from this test's call: 1.5m shows as 1.500, 180m as 180.00,
            // and the trailing argument appears as Details.
            Assert.Contains("[TARE] NetWeight=1.500kg, Status=Stable, PLU=101, Item=Apples, Amount=180.00, Details=Jar", File.ReadAllText(today));

            // Where Logs/Audit cannot be made, the entry goes to the temp fallback
            string logs = Path.GetDirectoryName(dir);
            string fallback = Path.Combine(Path.GetTempPath(), "InventoryPlus", "ScaleAudit");
            if (Directory.Exists(fallback)) Directory.Delete(fallback, true);
            // Moving the parent aside and putting a plain file at its path means the Audit
            // directory cannot be created beneath it.
            Directory.Move(logs, logs + ".aside");
            File.WriteAllText(logs, "");
            try
            {
                AuditLogger.LogWeighingEvent("ZERO", 0m, "kg", null, null, null, "Zero");
                Assert.Contains("[ZERO]", File.ReadAllText(Path.Combine(fallback, Path.GetFileName(today))));
            }
            finally
            {
                // The placeholder file must go before the real directory can move back. Doing this
                // in finally restores the logs even when the assertion fails.
                File.Delete(logs);
                Directory.Move(logs + ".aside", logs);
            }
        }

        /// <summary>
        /// Starts the tool without a shell, blocks until it exits, and fails the test on any
        /// non-zero exit code.
        /// </summary>
        private static void Run(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public async Task AutoDetectFindsAStreamingScaleOnAListedPort()
        {
            // Only inside test.sh's mount namespace, where /dev/null is bound over every listed port
            string[] mounts = File.ReadAllLines("/proc/self/mountinfo").Select(l => l.Split(' ')[4]).ToArray();
            string[] ports = ScaleAutoDetector.GetAvailablePorts();
            // The fifth mountinfo field is the mount point. Requiring every listed port to be a
            // mount point confirms the test is running inside the prepared namespace.
            Assert.True(ports.Length > 0 && ports.All(mounts.Contains), "run through ./test.sh: listed ports must be covered");

            using (var pty = new ScalePty())
            using (var streaming = new CancellationTokenSource())
            {
                // Binding the pty path over the real device path means the detector's open of
                // ports[0] reaches the test's pty.
                Run("mount", $"--bind {pty.PortPath} {ports[0]}");
                try
                {
                    // Repeats a reading every 50 ms so that it is present whenever the detector
                    // probes this baud rate.
                    var stream = new Thread(() =>
                    {
                        while (!streaming.IsCancellationRequested)
                        {
                            pty.Send("ST,GS,+  1.234kg");
                            Thread.Sleep(50);
                        }
                    });
                    stream.Start();
                    var result = await ScaleAutoDetector.AutoDetectScaleAsync();
                    // The writer is stopped and joined before the assertions and before the pty is
                    // disposed, so it never writes to a closed port.
                    streaming.Cancel();
                    stream.Join();

                    Assert.True(result.Success, result.Message);
                    Assert.Equal(ports[0], result.PortName);
                    Assert.Equal(9600, result.BaudRate);
                    Assert.Equal("GenericAscii", result.ProtocolName);
                }
                finally
                {
                    // The unmount runs inside the using block, so the mount is removed before the
                    // pty is disposed.
                    Run("umount", ports[0]);
                }
            }
        }
    }
}
