/*
 * Speaks the polled MT-SICS dialect. The manager writes the SI poll at its polling interval and
 * passes each reply line here, and Z and T go out as the scale's own zero and tare. A weight reply
 * becomes a full reading. The short overload, underload and error replies become readings that
 * carry only a status and the raw line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WeighingScale.Models;

namespace WeighingScale.Protocols
{
    /// <summary>
    /// Mettler Toledo's SICS: the scale answers "SI" polls with "S S 1.234 kg" (stable) or "S D ..." (in motion).
    /// </summary>
    public class MettlerToledoSicsProtocol : IWeighingScaleProtocol
    {
        /// <summary>
        /// The pattern is anchored to the whole trimmed line. Group 1 is S (stable) or D (dynamic),
        /// group 2 is the signed weight (spaces may follow the sign), and group 3 is the optional
        /// unit.
        /// </summary>
        private static readonly Regex _weightPattern = new Regex(@"^S\s+([SD])\s+([+-]?\s*\d+(?:\.\d+)?)\s*(\S+)?\s*$");

        public string Name => "MettlerToledoSics";
        public string DisplayName => "Mettler Toledo SICS";
        public string Description => "Polled MT-SICS scales: sends SI, reads 'S S 1.234 kg' replies.";
        public bool IsPolledProtocol => true;

        public byte[] GetPollCommand() => Encoding.ASCII.GetBytes("SI\r\n");
        public byte[] GetZeroCommand() => Encoding.ASCII.GetBytes("Z\r\n");
        public byte[] GetTareCommand() => Encoding.ASCII.GetBytes("T\r\n");

        public bool ParseResponse(string rawLine, byte[] rawBytes, out ScaleReading reading)
        {
            reading = null;
            string line = rawLine?.Trim() ?? "";
            var match = _weightPattern.Match(line);
            if (match.Success)
            {
                // Spaces after the sign are removed, so "- 0.50" parses as -0.50.
                decimal weight = decimal.Parse(match.Groups[2].Value.Replace(" ", ""), CultureInfo.InvariantCulture);
                bool stable = match.Groups[1].Value == "S";
                reading = new ScaleReading
                {
                    GrossWeight = weight,
                    NetWeight = weight,
                    Unit = match.Groups[3].Success ? match.Groups[3].Value : null,
                    IsStable = stable,
                    Status = stable ? ScaleStatus.Stable : ScaleStatus.Motion,
                    RawData = rawLine
                };
                return true;
            }

            ScaleStatus status;
            // These short replies never fit the weight pattern, so they are checked only after it
            // fails. Any other line is rejected.
            if (line == "S +") status = ScaleStatus.Overload;
            else if (line == "S -") status = ScaleStatus.Negative;
            else if (line == "ES" || line == "ET" || line == "EL") status = ScaleStatus.Error;
            else return false;

            reading = new ScaleReading { Status = status, RawData = rawLine };
            return true;
        }
    }
}
