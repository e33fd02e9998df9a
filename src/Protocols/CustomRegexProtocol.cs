/*
 * Turns each line from a continuous scale into a reading, using a pattern taken from the settings,
 * so an ASCII format with no dedicated protocol can still be read. The constructor compiles the
 * pattern once. ParseResponse then matches each line, needs a decimal in the "weight" group, and
 * copies the optional "unit" and "plu" groups. Nothing is ever sent to the scale.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using NLog;
using WeighingScale.Models;

namespace WeighingScale.Protocols
{
    /// <summary>
    /// Reads lines with ScaleConfig.CustomRegex: named groups "weight" (needed), "unit" and "plu".
    /// </summary>
    public class CustomRegexProtocol : IWeighingScaleProtocol
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null when no pattern is configured or the pattern does not compile, and then
        /// ParseResponse rejects every line.
        /// </summary>
        private readonly Regex _pattern;

        public CustomRegexProtocol(ScaleConfig config)
        {
            if (string.IsNullOrEmpty(config?.CustomRegex)) return;
            try
            {
                _pattern = new Regex(config.CustomRegex);
            }
            catch (ArgumentException ex)
            {
                _logger.Error(ex, "Invalid custom scale regex: " + config.CustomRegex);
            }
        }

        public string Name => "CustomRegex";
        public string DisplayName => "Custom Regex";
        public string Description => "Any continuous stream, read with the settings' regex (groups: weight, unit, plu).";
        public bool IsPolledProtocol => false;

        public byte[] GetPollCommand() => null;
        public byte[] GetZeroCommand() => null;
        public byte[] GetTareCommand() => null;

        public bool ParseResponse(string rawLine, byte[] rawBytes, out ScaleReading reading)
        {
            reading = null;
            var match = _pattern?.Match(rawLine ?? "");
            // A pattern without a "weight" group yields an empty value here, which fails to parse,
            // so the line is rejected. NumberStyles.Number accepts a sign and thousands
            // separators, so "1,234.5" reads as 1234.5 once spaces are removed.
            if (match == null || !match.Success ||
                !decimal.TryParse(match.Groups["weight"].Value.Replace(" ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight))
            {
                return false;
            }

            // Every match is flagged stable, and the manager's debounce then decides whether the
            // weight has really settled.
            reading = new ScaleReading
            {
                GrossWeight = weight,
                NetWeight = weight,
                Unit = match.Groups["unit"].Success ? match.Groups["unit"].Value : null,
                IsStable = true,
                Status = ScaleStatus.Stable,
                PLUCode = match.Groups["plu"].Success ? match.Groups["plu"].Value : null,
                RawData = rawLine
            };
            return true;
        }
    }
}
