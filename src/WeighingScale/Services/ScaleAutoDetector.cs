/*
 * Finds a serial-attached weighing scale by trying every COM port with a fixed list of baud rates,
 * always at 8 data bits, no parity and one stop bit. AutoDetectScaleAsync walks the ports in order
 * and the rates in order, reports progress, and awaits TestPortAndBaudAsync for each pair. The
 * first pair whose received text some known protocol can parse wins and ends the search. Each
 * probe opens the port, listens passively, sends query bytes if the port stayed silent, then
 * offers each received line to every protocol parser. Errors on a port are swallowed and count as
 * no scale there.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using NLog;
using WeighingScale.Protocols;
using WeighingScale.Models;

namespace WeighingScale.Services
{
    /// <summary>
    /// Holds the settings that worked together with the parsed and raw sample. On failure, only
    /// Success and Message are set.
    /// </summary>
    public class AutoDetectResult
    {
        public bool Success { get; set; }
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public string ProtocolName { get; set; }
        public string ProtocolDisplayName { get; set; }
        public ScaleReading SampleReading { get; set; }
        public string RawSampleData { get; set; }
        public string Message { get; set; }
    }

    public static class ScaleAutoDetector
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// If port enumeration throws, a fixed list of COM1 to COM5 is returned so that probing can
        /// still be attempted.
        /// </summary>
        public static string[] GetAvailablePorts()
        {
            try
            {
                return SerialPort.GetPortNames();
            }
            catch
            {
                return new string[] { "COM1", "COM2", "COM3", "COM4", "COM5" };
            }
        }

        /// <summary>
        /// Incrementally probes all available COM ports and common baud rates to detect an active scale.
        /// </summary>
        public static async Task<AutoDetectResult> AutoDetectScaleAsync(IProgress<string> progress = null, CancellationToken cancellationToken = default)
        {
            var portNames = GetAvailablePorts();
            // Reached only when enumeration itself returns nothing, because the fallback list is
            // never empty.
            if (portNames == null || portNames.Length == 0)
            {
                return new AutoDetectResult { Success = false, Message = "No COM ports found on this computer." };
            }

            // Rates are tried in this order for each port, so a scale at 9600 is found on that
            // port's first probe. A silent pair costs about 700 ms of listening plus 600 ms of
            // queries, so a port with no scale takes roughly eight seconds across all six rates.
            int[] baudRates = { 9600, 4800, 2400, 19200, 115200, 38400 };
            // Fetched once and reused for every probe. The list's order decides which protocol
            // claims a line that more than one could parse.
            var protocols = ProtocolFactory.GetAvailableProtocols(null);

            foreach (var port in portNames)
            {
                // Cancellation is checked between probes and inside a probe's listening loop. A
                // cancelled run ends with the not-found result, unless the probe in progress had
                // already succeeded.
                if (cancellationToken.IsCancellationRequested) break;

                foreach (var baud in baudRates)
                {
                    if (cancellationToken.IsCancellationRequested) break;

                    progress?.Report($"Probing {port} at {baud} baud...");
                    _logger.Debug($"AutoDetect probing {port} at {baud} baud");

                    var result = await TestPortAndBaudAsync(port, baud, protocols, cancellationToken);
                    if (result != null && result.Success)
                    {
                        progress?.Report($"✅ Scale detected on {port} ({baud} baud) using '{result.ProtocolDisplayName}'!");
                        return result;
                    }
                }
            }

            return new AutoDetectResult { Success = false, Message = "No active weighing scale detected on any COM port." };
        }

        /// <summary>
        /// Runs the blocking serial I/O on a thread-pool thread. It returns a result only on
        /// success and null otherwise, including when the port cannot be opened.
        /// </summary>
        private static async Task<AutoDetectResult> TestPortAndBaudAsync(string portName, int baudRate, List<IWeighingScaleProtocol> protocols, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                SerialPort port = null;
                try
                {
                    // Opens with DTR and RTS raised and 400 ms read and write timeouts. These line
                    // settings are the ones reported back on success.
                    port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 400,
                        WriteTimeout = 400,
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    port.Open();

                    StringBuilder buffer = new StringBuilder();
                    // Wait up to 700ms for passive stream data
                    for (int i = 0; i < 700 && !ct.IsCancellationRequested; i += 50)
                    {
                        if (port.BytesToRead > 0)
                        {
                            string chunk = port.ReadExisting();
                            buffer.Append(chunk);
                            if (buffer.Length > 200) break;
                        }
                        Thread.Sleep(50);
                    }

                    string sampleData = buffer.ToString();

                    // If passive stream is silent, send polling query commands
                    if (string.IsNullOrWhiteSpace(sampleData))
                    {
                        // Queries are sent one at a time, only when passive listening heard
                        // nothing. The input buffer is cleared before each so that a reply is not
                        // mixed with earlier bytes. The first non-blank reply stops the sequence,
                        // and an error on one query moves on to the next.
                        byte[][] probeQueries = new byte[][]
                        {
                            Encoding.ASCII.GetBytes("W\r\n"),
                            Encoding.ASCII.GetBytes("S\r\n"),
                            Encoding.ASCII.GetBytes("P\r\n"),
                            new byte[] { 0x05 } // ENQ
                        };

                        foreach (var query in probeQueries)
                        {
                            try
                            {
                                port.DiscardInBuffer();
                                port.Write(query, 0, query.Length);
                                // Gives the device 150 ms to answer; a reply arriving later is not
                                // read for this query.
                                Thread.Sleep(150);
                                if (port.BytesToRead > 0)
                                {
                                    sampleData = port.ReadExisting();
                                    if (!string.IsNullOrWhiteSpace(sampleData)) break;
                                }
                            }
                            catch { }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(sampleData))
                    {
                        // Splits on CR and LF, dropping empty pieces, and tries each line against
                        // every protocol in list order. The bytes passed are the line re-encoded
                        // as ASCII, not the bytes as received. The first line and protocol pair
                        // that parses is returned, with the line trimmed as the raw sample.
                        string[] lines = sampleData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;

                            foreach (var protocol in protocols)
                            {
                                if (protocol.ParseResponse(line, Encoding.ASCII.GetBytes(line), out ScaleReading reading))
                                {
                                    return new AutoDetectResult
                                    {
                                        Success = true,
                                        PortName = portName,
                                        BaudRate = baudRate,
                                        Parity = Parity.None,
                                        DataBits = 8,
                                        StopBits = StopBits.One,
                                        ProtocolName = protocol.Name,
                                        ProtocolDisplayName = protocol.DisplayName,
                                        SampleReading = reading,
                                        RawSampleData = line.Trim(),
                                        Message = $"Scale successfully detected on {portName} ({baudRate} baud) using {protocol.DisplayName}"
                                    };
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Port inaccessible or not writable - ignore
                }
                finally
                {
                    // Closes and disposes the port on every exit, including a successful return,
                    // so that the next probe can open the same port again. Errors while closing
                    // are ignored.
                    try
                    {
                        if (port != null && port.IsOpen)
                        {
                            port.Close();
                        }
                        port?.Dispose();
                    }
                    catch { }
                }

                // Reached when nothing parsed or an exception was swallowed, and the caller then
                // moves on to the next rate or port.
                return null;
            });
        }
    }
}
