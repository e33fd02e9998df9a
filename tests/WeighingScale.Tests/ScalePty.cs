/*
 * Provides two test helpers. ScalePty uses socat to link two raw pseudo-terminals, so the code
 * under test opens PortPath while the test reads and writes the other end through _scale. Readings
 * subscribes to a manager's ScaleReadingReceived event and queues each reading it gets. Next takes
 * the oldest queued reading, or fails the test if none arrives within three seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using WeighingScale;
using WeighingScale.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeighingScale.Tests
{
    /// <summary>
    /// A scale stood in for by a socat pseudo-terminal pair: the code opens PortPath, the test writes and reads the other end.
    /// </summary>
    internal sealed class ScalePty : IDisposable
    {
        private readonly Process _socat;
        private readonly string _dir;
        private readonly SerialPort _scale;

        public string PortPath { get; }

        public ScalePty()
        {
            // A fresh GUID-named directory keeps concurrent or leftover runs from sharing link
            // names, and Dispose deletes the whole directory.
            _dir = Path.Combine(Path.GetTempPath(), "scale-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            PortPath = Path.Combine(_dir, "A");
            string scalePath = Path.Combine(_dir, "B");
            // With raw and echo=0, bytes pass through unchanged and nothing written is echoed back
            // to its sender.
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={scalePath}") { UseShellExecute = false });
            // socat creates the links on its own schedule, so this polls up to 100 times 50 ms (5
            // s). If the links never appear, the Open below fails.
            for (int i = 0; i < 100 && !(File.Exists(PortPath) && File.Exists(scalePath)); i++)
            {
                Thread.Sleep(50);
            }
            _scale = new SerialPort(scalePath);
            _scale.Open();
        }

        public void Send(string line) => _scale.Write(line + "\r\n");

        /// <summary>
        /// What the code wrote to the scale within the wait.
        /// </summary>
        public string Received(int waitMs = 600)
        {
            // ReadExisting returns only what is buffered now, so the sleep gives the code time to
            // write. Anything written later is missed.
            Thread.Sleep(waitMs);
            return _scale.ReadExisting();
        }

        public void Dispose()
        {
            // Closing the port before killing socat releases this end while the pty still exists.
            _scale.Close();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// Collects the readings a manager publishes.
    /// </summary>
    internal sealed class Readings
    {
        private readonly BlockingCollection<ScaleReading> _queue = new BlockingCollection<ScaleReading>();

        public Readings(WeighingScaleManager manager)
        {
            manager.ScaleReadingReceived += (s, r) => _queue.Add(r);
        }

        public ScaleReading Next()
        {
            // Waits up to 3000 ms for a reading. A timeout fails the assertion instead of
            // returning a default value.
            Assert.True(_queue.TryTake(out ScaleReading reading, 3000), "no reading arrived");
            return reading;
        }
    }
}
