/*
 * Connects the scale's serial port, turns each incoming line into a reading through the chosen
 * protocol, and publishes it. Connect picks the protocol, opens the port and starts a background
 * reader. ReadLoop polls when the protocol needs it and splits input into lines for HandleLine and
 * ProcessReading. ProcessReading applies the software zero and tare, debounces stability, sets the
 * status, prices PLU items, and raises ScaleReadingReceived on the reader thread. The public zero,
 * tare and injection methods are called from other threads, such as the tray's hotkeys, and share
 * the zero, tare and latest-reading state with the reader.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using WeighingScale.Models;
using WeighingScale.Protocols;
using WeighingScale.Services;

namespace WeighingScale
{
    /// <summary>
    /// Reads the scale on its serial port and hands each reading to the till, the widget, the pole display and the audit log.
    /// </summary>
    public class WeighingScaleManager : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private SerialPort _port;
        private Thread _readThread;
        private volatile bool _running;
        private IWeighingScaleProtocol _protocol;

        /// <summary>
        /// _scaleWeight is the last weight exactly as the protocol reported it, before the software
        /// zero is taken off. The zero and tare are offsets in the reading's unit.
        /// </summary>
        private decimal _scaleWeight;
        private decimal _softwareZero;
        private decimal _softwareTare;
        /// <summary>
        /// _lastGross and _stableCount drive the stability debounce. _weighingHandled records that
        /// the current stable weighing has already chimed and auto-added.
        /// </summary>
        private decimal? _lastGross;
        private int _stableCount;
        private bool _weighingHandled;

        public static WeighingScaleManager Instance { get; private set; }

        /// <summary>
        /// The settings the manager runs with.
        /// </summary>
        public ScaleConfig Config { get; private set; }

        /// <summary>
        /// The last reading published.
        /// </summary>
        public ScaleReading LatestReading { get; private set; }

        /// <summary>
        /// Whether the port is open and being read.
        /// </summary>
        public bool IsConnected => _running;

        public event EventHandler<ScaleReading> ScaleReadingReceived;
        public event EventHandler<bool> ConnectionStateChanged;

        public WeighingScaleManager(ScaleConfig config)
        {
            // Instance is set before connecting so the tray and windows can reach this manager
            // right away. A manager built later replaces it.
            Instance = this;
            Config = config;
            AuditLogger.PurgeOldLogs(Config.AuditLogRetentionDays);
            Connect();
        }

        /// <summary>
        /// Opens the configured port with the configured protocol and starts reading.
        /// </summary>
        public void Connect()
        {
            // Disconnecting first lets Connect also serve as a reconnect: the old reader stops and
            // the old port closes before the new one opens.
            Disconnect();
            try
            {
                var protocols = ProtocolFactory.GetAvailableProtocols(Config);
                // An unknown protocol name falls back to GenericAscii, which the factory's list
                // always contains.
                _protocol = protocols.FirstOrDefault(p => p.Name == Config.Protocol) ?? protocols.First(p => p.Name == "GenericAscii");

                // The config's integers are cast directly to the SerialPort enums. WriteTimeout
                // 500 makes a stalled poll or command throw after half a second instead of
                // blocking.
                var port = new SerialPort(Config.PortName, Config.BaudRate, (Parity)Config.Parity, Config.DataBits, (StopBits)Config.StopBits)
                {
                    Handshake = (Handshake)Config.Handshake,
                    DtrEnable = Config.DtrEnable,
                    RtsEnable = Config.RtsEnable,
                    WriteTimeout = 500
                };
                port.Open();
                _port = port;
                _running = true;
                // The thread is given the local port rather than the field, so it keeps reading
                // the port it was started for. As a background thread, it does not keep the
                // process alive.
                _readThread = new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "WeighingScaleReader" };
                _readThread.Start();

                _logger.Info($"Scale connected on {Config.PortName} ({Config.BaudRate} baud, {_protocol.Name})");
                ConnectionStateChanged?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Could not open scale port {Config.PortName}");
                // A failed open leaves _running false and publishes a Disconnected reading so
                // subscribers see the state.
                OnConnectionLost();
            }
        }

        /// <summary>
        /// Stops reading and closes the port.
        /// </summary>
        public void Disconnect()
        {
            // Clearing _running first ends ReadLoop at its next check. It also means an exception
            // caused by closing the port ends the loop quietly instead of being reported as a lost
            // connection.
            _running = false;
            var thread = _readThread;
            _readThread = null;
            // When called on the reader thread itself, it cannot wait for its own exit, so the
            // join is skipped. Otherwise it waits up to 2 seconds.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }

            try
            {
                _port?.Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error closing scale port");
            }
            _port = null;
        }

        private void ReadLoop(SerialPort port)
        {
            string pending = "";
            // MinValue makes the first pass poll at once. Later polls go out at least
            // PollingIntervalMs apart.
            DateTime lastPoll = DateTime.MinValue;
            try
            {
                while (_running)
                {
                    if (_protocol.IsPolledProtocol && (DateTime.Now - lastPoll).TotalMilliseconds >= Config.PollingIntervalMs)
                    {
                        byte[] poll = _protocol.GetPollCommand();
                        port.Write(poll, 0, poll.Length);
                        lastPoll = DateTime.Now;
                    }

                    if (port.BytesToRead == 0)
                    {
                        // Sleeping 20 ms while idle, instead of blocking in a read, lets a cleared
                        // _running be noticed quickly and lets polls keep going out.
                        Thread.Sleep(20);
                        continue;
                    }

                    // Cut what arrived into lines; the part after the last CR/LF waits for the next read
                    string[] parts = (pending + port.ReadExisting()).Split('\r', '\n');
                    // For example, pending "S S 1." plus "23 kg\r\nS D" splits into "S S 1.23 kg",
                    // "" and "S D". The first is handled, the empty one is skipped, and "S D"
                    // waits for the rest of its line.
                    pending = parts[parts.Length - 1];
                    foreach (string line in parts.Take(parts.Length - 1).Where(l => l.Trim().Length > 0))
                    {
                        HandleLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after Disconnect cleared _running comes from the port being closed,
                // so it is not treated as a lost connection.
                if (!_running) return;
                _running = false;
                _logger.Error(ex, "Error reading from the scale");
                OnConnectionLost();
            }
        }

        private void HandleLine(string line)
        {
            try
            {
                // Each line is handled separately, so one bad line is logged and the loop carries
                // on.
                if (_protocol.ParseResponse(line, Encoding.ASCII.GetBytes(line), out ScaleReading reading))
                {
                    ProcessReading(reading);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error processing scale line: " + line);
            }
        }

        private void ProcessReading(ScaleReading reading)
        {
            // Software zero and tare
            _scaleWeight = reading.GrossWeight;
            // The raw weight was saved before the zero is taken off, so ZeroScale can set the
            // offset from it. For example, raw 1.250, zero 0.050, tare 0.200 and 2 decimal places
            // give gross 1.200 and net 1.00. Math.Round rounds halves to even, so 1.025 becomes
            // 1.02.
            decimal gross = reading.GrossWeight - _softwareZero;
            decimal net = Math.Round(gross - _softwareTare, Config.DecimalPlaces);
            reading.GrossWeight = gross;
            reading.TareWeight = _softwareTare;
            reading.NetWeight = net;
            // A protocol that reported no unit gets the configured one.
            reading.Unit = reading.Unit ?? Config.Unit;

            // Stable once enough readings in a row carry the stable flag and the same weight
            _stableCount = !reading.IsStable ? 0 : gross == _lastGross ? _stableCount + 1 : 1;
            _lastGross = gross;
            // With StableDebounceCount 3, three stable-flagged readings of 1.20 give counts 1, 2
            // and 3, and only the third counts as stable. A motion-flagged reading resets the
            // count to 0, and a new weight restarts it at 1.
            reading.IsStable = _stableCount >= Config.StableDebounceCount;

            // The checks run in order. Overload, whether reported by the scale or from gross above
            // MaxWeightCapacity, beats Error, and both beat the net checks. Zero and Negative are
            // always recomputed from net, so a net under MinWeightThreshold in absolute value
            // reads as Zero even when it is negative.
            if (reading.Status == ScaleStatus.Overload || gross > Config.MaxWeightCapacity) reading.Status = ScaleStatus.Overload;
            else if (reading.Status == ScaleStatus.Error) reading.Status = ScaleStatus.Error;
            else if (Math.Abs(net) < Config.MinWeightThreshold) reading.Status = ScaleStatus.Zero;
            else if (net < 0) reading.Status = ScaleStatus.Negative;
            else reading.Status = reading.IsStable ? ScaleStatus.Stable : ScaleStatus.Motion;

            // FormattedWeight is what billing injection types: net 1.5 with 3 decimal places gives
            // "1.500".
            reading.FormattedWeight = net.ToString("F" + Config.DecimalPlaces, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(reading.PLUCode))
            {
                var item = ItemLookupService.LookupByPLU(reading.PLUCode);
                reading.ItemName = item.ItemName;
                // TotalPrice is net times unit price, rounded to cents: 1.25 at 3.99 gives 4.9875,
                // so 4.99. A price of 0 or less leaves the reading unpriced.
                if (item.UnitPrice > 0)
                {
                    reading.UnitPrice = item.UnitPrice;
                    reading.TotalPrice = Math.Round(net * item.UnitPrice, 2);
                }
            }

            // LatestReading is replaced before the event fires, so handlers and the injection
            // below both see this reading.
            LatestReading = reading;
            ScaleReadingReceived?.Invoke(this, reading);
            if (Config.MirrorToPoleDisplay)
            {
                PoleDisplayBridge.MirrorReadingToPole(reading);
            }

            // Once a weighing turns stable, until the weight moves again
            if (reading.Status != ScaleStatus.Stable)
            {
                // Any status other than Stable, including Zero when the item is lifted, arms the
                // next weighing.
                _weighingHandled = false;
            }
            else if (!_weighingHandled)
            {
                // The flag is set before the chime and the injection, so the rest of this stable
                // period does nothing more: one chime and at most one auto-add per weighing.
                _weighingHandled = true;
                if (Config.EnableAudioChime)
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
                if (Config.AutoAddOnStablePLU && !string.IsNullOrEmpty(reading.PLUCode))
                {
                    // This runs on the reader thread, and the keystrokes go to whichever window
                    // has focus at that moment.
                    TriggerBillingInjection();
                }
            }
        }

        private void OnConnectionLost()
        {
            ConnectionStateChanged?.Invoke(this, false);
            // A new reading carrying only the Disconnected status replaces the last weight, so
            // that weight is no longer published as current.
            LatestReading = new ScaleReading { Status = ScaleStatus.Disconnected, Unit = Config.Unit };
            ScaleReadingReceived?.Invoke(this, LatestReading);
        }

        private void SendCommand(byte[] command)
        {
            try
            {
                _port.Write(command, 0, command.Length);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not send command to the scale");
            }
        }

        /// <summary>
        /// Zeroes the scale (by its own command where the protocol has one, else in software) and clears the tare.
        /// </summary>
        public void ZeroScale()
        {
            // With a device command, the scale zeroes itself. Otherwise the raw weight now on the
            // platter becomes the offset, so later gross readings start at 0. Either way the
            // software tare is cleared.
            byte[] command = _protocol?.GetZeroCommand();
            if (command != null) SendCommand(command);
            else _softwareZero = _scaleWeight;
            _softwareTare = 0m;
            Audit("ZERO", "");
        }

        /// <summary>
        /// Tares what lies on the scale (by its own command where the protocol has one, else in software).
        /// </summary>
        public void TareScale()
        {
            byte[] command = _protocol?.GetTareCommand();
            if (command != null) SendCommand(command);
            else _softwareTare = LatestReading?.GrossWeight ?? 0m;
            Audit("TARE", "");
        }

        /// <summary>
        /// Takes a container's preset weight off the readings.
        /// </summary>
        public void SetTarePreset(TarePreset preset)
        {
            string unit = LatestReading?.Unit ?? Config.Unit;
            // Only a unit of exactly "g" uses TareGrams; any other unit uses the preset's TareKg.
            _softwareTare = unit == "g" ? preset.TareGrams : preset.TareKg;
            Audit("TARE_PRESET", preset.Name);
        }

        /// <summary>
        /// Takes the tare off.
        /// </summary>
        public void ClearTare()
        {
            _softwareTare = 0m;
            Audit("CLEAR_TARE", "");
        }

        /// <summary>
        /// Types the latest net weight into the till's focused field, then Enter when AutoPressEnter.
        /// </summary>
        public void TriggerBillingInjection()
        {
            var reading = LatestReading;
            // The refusals are checked in order and the first that applies wins: no reading, net
            // below the minimum (negative values included), overload, then instability, which is
            // checked only when anti-fraud is on.
            string refusal = reading == null ? "No reading"
                : reading.NetWeight < Config.MinWeightThreshold ? "Weight below minimum"
                : reading.Status == ScaleStatus.Overload ? "Scale overloaded"
                : Config.EnableAntiFraud && !reading.IsStable ? "Weight not stable"
                : null;
            if (refusal != null)
            {
                _logger.Warn("Billing injection refused: " + refusal);
                Audit("INJECT_REFUSED", refusal);
                return;
            }

            // The injection is audited before typing, so it is recorded even if SendKeys then
            // fails.
            Audit("INJECT", "Typed " + reading.FormattedWeight);
            try
            {
                // SendWait types into the window that has focus and returns only once the keys
                // have been processed.
                System.Windows.Forms.SendKeys.SendWait(reading.FormattedWeight);
                if (Config.AutoPressEnter)
                {
                    System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not type the weight into the till");
            }
        }

        private void Audit(string eventType, string details)
        {
            // Auditing happens only when anti-fraud is on. Each entry records the latest reading's
            // net, unit, PLU, item and price alongside the event.
            if (!Config.EnableAntiFraud) return;
            var r = LatestReading;
            AuditLogger.LogWeighingEvent(eventType, r?.NetWeight ?? 0m, r?.Unit ?? Config.Unit, r?.PLUCode, r?.ItemName, r?.TotalPrice, r?.Status.ToString() ?? "N/A", details);
        }

        /// <summary>
        /// Stops reading and closes the port.
        /// </summary>
        public void Dispose()
        {
            // Disposing only disconnects; Instance still refers to this manager afterwards.
            Disconnect();
        }
    }
}
