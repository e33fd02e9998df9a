using System;
using System.IO;
using System.Linq;
using InventoryPlus.Service;
using WeighingScale.Models;
using WeighingScale.Services;
using Xunit;

namespace WeighingScale.Tests
{
    /// <summary>
    /// Each test gets its own pty and manager. The assembly attribute in ScalePty.cs runs tests one
    /// at a time, because they share the audit folder, the config file, the static inventory and
    /// Console.Out.
    /// </summary>
    public class ManagerTests : IDisposable
    {
        private readonly ScalePty _pty = new ScalePty();
        private WeighingScaleManager _manager;

        /// <summary>
        /// Start must be called before any Send, so that Readings is subscribed before the first
        /// line arrives.
        /// </summary>
        private Readings Start(ScaleConfig config)
        {
            config.PortName = _pty.PortPath;
            config.EnableAudioChime = false;
            config.MirrorToPoleDisplay = false;
            _manager = new WeighingScaleManager(config);
            return new Readings(_manager);
        }

        private static string AuditLog()
        {
            string file = Path.Combine(AuditLogger.GetAuditLogDirectory(), $"Weighing_Audit_{DateTime.Now:yyyyMMdd}.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public void Dispose()
        {
            // The manager closes its end of the port before the pty and socat are torn down.
            _manager?.Dispose();
            _pty.Dispose();
        }

        [Fact]
        public void LiveLinesBecomeReadingsThatTurnStableAfterTheDebounce()
        {
            // With a debounce of 3, the first two equal readings stay Motion and the third becomes
            // Stable.
            var readings = Start(new ScaleConfig { StableDebounceCount = 3 });

            _pty.Send("ST,GS,+  1.234kg");
            var first = readings.Next();
            Assert.Equal(1.234m, first.NetWeight);
            Assert.Equal("kg", first.Unit);
            Assert.Equal(ScaleStatus.Motion, first.Status);
            _pty.Send("ST,GS,+  1.234kg");
            Assert.Equal(ScaleStatus.Motion, readings.Next().Status);
            _pty.Send("ST,GS,+  1.234kg");
            var third = readings.Next();
            Assert.Equal(ScaleStatus.Stable, third.Status);
            Assert.Equal("1.234", third.FormattedWeight);
            // LatestReading is the very object that was published, not an equal copy.
            Assert.Same(third, _manager.LatestReading);
        }

        [Fact]
        public void PolledProtocolSendsPollZeroAndTareCommands()
        {
            // SICS is polled, so within Received's default 600 ms wait at a 100 ms interval the SI
            // command must already have gone out.
            var readings = Start(new ScaleConfig { Protocol = "MettlerToledoSics", PollingIntervalMs = 100 });

            Assert.Contains("SI\r\n", _pty.Received());
            _pty.Send("S S      2.500 kg");
            Assert.Equal(2.5m, readings.Next().NetWeight);
            _manager.ZeroScale();
            _manager.TareScale();
            string commands = _pty.Received(300);
            Assert.Contains("Z\r\n", commands);
            Assert.Contains("T\r\n", commands);
        }

        [Fact]
        public void SoftwareZeroTareAndStatusesFollowTheRules()
        {
            // A debounce of 1 makes each reading settle at once; the 5 kg capacity sets where
            // Overload starts.
            var readings = Start(new ScaleConfig { StableDebounceCount = 1, MaxWeightCapacity = 5m });
            Func<string, ScaleReading> weigh = line => { _pty.Send(line); return readings.Next(); };

            weigh("1.000kg");
            // The tare is taken from the last reading (1.000 kg), so the same weight then nets 0
            // and reads Zero.
            _manager.TareScale();
            Assert.Equal(ScaleStatus.Zero, weigh("1.000kg").Status);
            Assert.Equal(0.5m, weigh("1.500kg").NetWeight);
            // The preset replaces the software tare: 1.500 kg − 120 g = 1.380 kg.
            _manager.SetTarePreset(new TarePreset { Name = "Jar", TareGrams = 120m });
            Assert.Equal(1.380m, weigh("1.500kg").NetWeight);
            weigh("500 g");
            // The preset is set again after a gram reading, and the net then comes out in grams:
            // 500 − 120 = 380.
            _manager.SetTarePreset(new TarePreset { Name = "Jar", TareGrams = 120m });
            Assert.Equal(380m, weigh("500 g").NetWeight);
            _manager.ClearTare();
            Assert.Equal(1.5m, weigh("1.500kg").NetWeight);
            // The zero point is the last gross (1.500 kg), so 1.400 kg nets −0.1 and reads
            // Negative.
            _manager.ZeroScale();
            var negative = weigh("1.400kg");
            Assert.Equal(-0.1m, negative.NetWeight);
            Assert.Equal(ScaleStatus.Negative, negative.Status);
            Assert.Equal(ScaleStatus.Overload, weigh("7.000kg").Status);
            // Once back under capacity, the status returns to Stable.
            Assert.Equal(ScaleStatus.Stable, weigh("2.000kg").Status);
        }

        [Fact]
        public void PortThatDoesNotExistReportsDisconnected()
        {
            bool? connected = null;
            // This manager has no pty behind it and is not kept in _manager, so Dispose leaves it
            // alone.
            var probe = new WeighingScaleManager(new ScaleConfig { PortName = "/tmp/no-such-scale-port" });
            probe.ConnectionStateChanged += (s, c) => connected = c;
            probe.Connect();
            Assert.False(connected);
            Assert.Equal(ScaleStatus.Disconnected, probe.LatestReading.Status);
        }

        [Fact]
        public void PluCodeBringsTheItemNameAndPrice()
        {
            // Inventory is static, so this item stays for the rest of the run. The PLU is matched
            // against the item's code: 1.5 kg × 120 = 180.00.
            ServiceFactory.Inventory.Items.Add(new Item { Id = 7, name = "Fresh Apples", code = "101", rate = 120m });
            var readings = Start(new ScaleConfig { Protocol = "CustomRegex", CustomRegex = @"P(?<plu>\d+),(?<weight>[\d.]+)(?<unit>kg)" });

            _pty.Send("P101,1.500kg");
            var known = readings.Next();
            Assert.Equal("Fresh Apples", known.ItemName);
            Assert.Equal(120m, known.UnitPrice);
            Assert.Equal(180.00m, known.TotalPrice);
            _pty.Send("P999,1.500kg");
            var unknown = readings.Next();
            // An unknown PLU still gets a display name but no total.
            Assert.Equal("PLU 999", unknown.ItemName);
            Assert.Null(unknown.TotalPrice);
        }

        [Fact]
        public void ReadingsAreMirroredToThePoleDisplay()
        {
            // The host has its own assembly loaded, where PoleDisplayBridge finds DisplayManager
            Assert.NotNull(typeof(DisplayPole.DisplayManager));
            // The stub DisplayManager writes its lines to the console, so Console.Out is captured
            // and restored in finally.
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                var config = new ScaleConfig { StableDebounceCount = 1 };
                var readings = Start(config);
                // Mirroring is switched on in the same config object after the manager is built;
                // the test relies on it being read live.
                config.MirrorToPoleDisplay = true;
                _pty.Send("ST,GS,+  1.234kg");
                readings.Next();
                // the pole follows the event: once the next reading arrives, the first one's lines are out
                _pty.Send("ST,GS,+  1.234kg");
                readings.Next();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[Pole] SCALE READING:", captured.ToString());
            Assert.Contains("[Pole] STABLE      1.234 kg", captured.ToString());
        }

        [Fact]
        public void InjectionIsAuditedOnceWhenStableAndRefusedInMotion()
        {
            // Starting from an empty audit folder means only this test's lines are counted.
            Directory.Delete(AuditLogger.GetAuditLogDirectory(), true);
            ServiceFactory.Inventory.Items.Add(new Item { Id = 8, name = "Grapes", code = "202", rate = 90m });
            var readings = Start(new ScaleConfig
            {
                Protocol = "CustomRegex",
                CustomRegex = @"P(?<plu>\d+),(?<weight>[\d.]+)",
                StableDebounceCount = 2,
                AutoAddOnStablePLU = true
            });

            // With a debounce of 2 and auto-add on, four equal weights must give exactly one
            // INJECT line, not one per stable reading.
            foreach (int i in Enumerable.Range(0, 4))
            {
                _pty.Send("P202,0.500");
                readings.Next();
            }
            // A changed weight drops back to Motion, so the manual injection that follows is
            // refused and logged.
            _pty.Send("P202,0.600");
            Assert.Equal(ScaleStatus.Motion, readings.Next().Status);
            _manager.TriggerBillingInjection();

            string[] log = AuditLog().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Single(log, l => l.Contains("[INJECT]") && l.Contains("Typed 0.500") && l.Contains("Item=Grapes"));
            Assert.Single(log, l => l.Contains("[INJECT_REFUSED]") && l.Contains("Weight not stable"));
        }
    }
}
