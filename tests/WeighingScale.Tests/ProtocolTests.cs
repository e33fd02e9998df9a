using System.IO;
using System.Linq;
using System.Text;
using WeighingScale.Models;
using WeighingScale.Protocols;
using Xunit;

namespace WeighingScale.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Null stands for ParseResponse returning false; the same line is also passed as ASCII
        /// bytes.
        /// </summary>
        private static ScaleReading Parse(IWeighingScaleProtocol protocol, string line)
        {
            return protocol.ParseResponse(line, Encoding.ASCII.GetBytes(line), out ScaleReading reading) ? reading : null;
        }

        [Fact]
        public void MettlerToledoSicsReadsStableMotionOverloadAndErrorReplies()
        {
            var sics = new MettlerToledoSicsProtocol();

            var stable = Parse(sics, "S S      1.234 kg");
            Assert.Equal(1.234m, stable.NetWeight);
            Assert.Equal("kg", stable.Unit);
            Assert.Equal(ScaleStatus.Stable, stable.Status);
            Assert.False(Parse(sics, "S D      1.230 kg").IsStable);
            // "S +" and "S -" are over- and underload replies with no weight; underload maps to
            // Negative.
            Assert.Equal(ScaleStatus.Overload, Parse(sics, "S +").Status);
            Assert.Equal(ScaleStatus.Negative, Parse(sics, "S -").Status);
            Assert.Equal(ScaleStatus.Error, Parse(sics, "ES").Status);
            // Replies to Z and T commands are not readings, even when they carry a weight.
            Assert.Null(Parse(sics, "Z A"));
            Assert.Null(Parse(sics, "T S      0.100 kg"));
        }

        [Fact]
        public void CustomRegexReadsNamedGroupsAndParsesNothingWithoutAValidPattern()
        {
            // The unit group is optional; plu and weight are read by group name.
            var custom = new CustomRegexProtocol(new ScaleConfig { CustomRegex = @"P(?<plu>\d+)\s+W(?<weight>-?[\d.]+)(?<unit>kg|g)?" });

            var reading = Parse(custom, "P101 W1.500kg");
            Assert.Equal(1.5m, reading.GrossWeight);
            Assert.Equal("kg", reading.Unit);
            Assert.Equal("101", reading.PLUCode);
            Assert.Null(Parse(custom, "no weight here"));
            // A null config and a pattern that does not compile both parse nothing instead of
            // throwing.
            Assert.Null(Parse(new CustomRegexProtocol(null), "P101 W1.500kg"));
            Assert.Null(Parse(new CustomRegexProtocol(new ScaleConfig { CustomRegex = "(?<weight>[" }), "1.5"));
        }

        [Fact]
        public void GenericAsciiReadsSignedWeightUnitAndFlags()
        {
            var ascii = new GenericAsciiProtocol();

            // ST and US give the stable flag; the sign stands apart from the number with spaces
            // between.
            var stable = Parse(ascii, "ST,GS,+  1.234kg");
            Assert.Equal(1.234m, stable.NetWeight);
            Assert.Equal("kg", stable.Unit);
            Assert.True(stable.IsStable);
            var motion = Parse(ascii, "US,NT,-  0.050 kg");
            Assert.Equal(-0.050m, motion.NetWeight);
            Assert.False(motion.IsStable);
            Assert.Equal("g", Parse(ascii, "   12.5 g").Unit);
            // A bare number still parses, with Unit left null.
            Assert.Null(Parse(ascii, "1.234").Unit);
            Assert.Equal(ScaleStatus.Overload, Parse(ascii, "OL,GS,+ 99.999kg").Status);
            // Dashes in place of digits give no reading at all.
            Assert.Null(Parse(ascii, "ST,GS,+ ----kg"));
        }

        [Fact]
        public void FactoryPutsStrictProtocolsBeforeGenericAscii()
        {
            // GenericAscii accepts even a bare number, so it has to come after the stricter
            // protocols.
            var names = ProtocolFactory.GetAvailableProtocols(null).Select(p => p.Name).ToList();
            Assert.Equal(new[] { "MettlerToledoSics", "CustomRegex", "GenericAscii" }, names);
        }

        [Fact]
        public void ConfigKeepsExactlyTheSavedPresetsAndFallsBackOnBrokenJson()
        {
            // This is the real config path; the file is deleted in finally.
            string file = ScaleConfig.GetConfigFilePath();
            try
            {
                var config = new ScaleConfig();
                // The defaults hold 5 presets. After one is removed, a save–load–save round trip
                // must keep 4, with no defaults merged back in.
                config.TarePresets.RemoveAt(0);
                config.Save();
                ScaleConfig.Load().Save();
                Assert.Equal(4, ScaleConfig.Load().TarePresets.Count);

                // Broken JSON loads as defaults, and the file on disk is left as it was.
                File.WriteAllText(file, "{ not json");
                var fallback = ScaleConfig.Load();
                Assert.Equal(5, fallback.TarePresets.Count);
                Assert.Equal("COM1", fallback.PortName);
                Assert.Equal("{ not json", File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
