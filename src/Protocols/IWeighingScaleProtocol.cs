/*
 * Describes a scale protocol: its identifying text, the poll, zero and tare command bytes it
 * sends, and how it parses replies into a ScaleReading.
 */
using WeighingScale.Models;

namespace WeighingScale.Protocols
{
    public interface IWeighingScaleProtocol
    {
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        bool IsPolledProtocol { get; }

        byte[] GetPollCommand();
        byte[] GetZeroCommand();
        byte[] GetTareCommand();
        bool ParseResponse(string rawLine, byte[] rawBytes, out ScaleReading reading);
    }
}
