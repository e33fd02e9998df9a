using System.Collections.Generic;
using WeighingScale.Models;

namespace WeighingScale.Protocols
{
    public static class ProtocolFactory
    {
        /// <summary>
        /// Every protocol the plug-in speaks, the strict ones before the lenient GenericAscii.
        /// </summary>
        public static List<IWeighingScaleProtocol> GetAvailableProtocols(ScaleConfig config)
        {
            return new List<IWeighingScaleProtocol>
            {
                new MettlerToledoSicsProtocol(),
                new CustomRegexProtocol(config),
                new GenericAsciiProtocol()
            };
        }
    }
}
