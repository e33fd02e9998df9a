/*
 * Reads the common continuous ASCII weight lines. The first signed number in a line is the weight,
 * and an optional kg, lb or g after it is the unit. The standalone tokens US and OL mark motion
 * and overload. No command is offered, so the manager does zero and tare in software.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WeighingScale.Models;

namespace WeighingScale.Protocols
{
    /// <summary>
    /// The common continuous ASCII stream: "ST,GS,+  1.234kg", "US,NT,-  0.050 kg", "   12.5 g".
    /// </summary>
    public class GenericAsciiProtocol : IWeighingScaleProtocol
    {
        /// <summary>
        /// Only the first number counts. For "ST,GS,+  1.234kg", group 1 is "+", group 2 is "1.234"
        /// and group 3 is "kg". A line with no digit does not match.
        /// </summary>
        private static readonly Regex _weightPattern = new Regex(@"([+-])?\s*(\d+(?:\.\d+)?)\s*(kg|lb|g)?", RegexOptions.IgnoreCase);
        private static readonly Regex _motionPattern = new Regex(@"\bUS\b");
        private static readonly Regex _overloadPattern = new Regex(@"\bOL\b");

        public string Name => "GenericAscii";
        public string DisplayName => "Generic ASCII";
        public string Description => "Continuous stream of weight lines such as 'ST,GS,+ 1.234kg'.";
        public bool IsPolledProtocol => false;

        public byte[] GetPollCommand() => null;
        public byte[] GetZeroCommand() => null;
        public byte[] GetTareCommand() => null;

        public bool ParseResponse(string rawLine, byte[] rawBytes, out ScaleReading reading)
        {
            reading = null;
            var match = _weightPattern.Match(rawLine ?? "");
            if (!match.Success) return false;

            decimal weight = decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (match.Groups[1].Value == "-") weight = -weight;
            // US must stand as its own word, so a line such as "ST,GS,+ 1.234kg" counts as stable.
            bool stable = !_motionPattern.IsMatch(rawLine);
            bool overload = _overloadPattern.IsMatch(rawLine);

            reading = new ScaleReading
            {
                GrossWeight = weight,
                NetWeight = weight,
                Unit = match.Groups[3].Success ? match.Groups[3].Value.ToLowerInvariant() : null,
                IsStable = stable,
                Status = overload ? ScaleStatus.Overload : stable ? ScaleStatus.Stable : ScaleStatus.Motion,
                RawData = rawLine
            };
            return true;
        }
    }
}
