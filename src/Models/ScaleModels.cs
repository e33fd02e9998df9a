namespace WeighingScale.Models
{
    public enum ScaleStatus
    {
        Stable,
        Motion,
        Zero,
        Overload,
        Negative,
        Error,
        Disconnected
    }
}
