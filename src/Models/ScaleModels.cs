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

    /// <summary>
    /// A container whose weight is taken off the scale's reading.
    /// </summary>
    public class TarePreset
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stored in grams, while the readings and weight limits are in kilograms.
        /// </summary>
        public decimal TareGrams { get; set; }
        public string Shortcut { get; set; }

        /// <summary>
        /// The container's weight in kilograms.
        /// </summary>
        public decimal TareKg => TareGrams / 1000m;
    }

    /// <summary>
    /// One reading of the scale, with the item and price of its PLU code where it has one.
    /// </summary>
    public class ScaleReading
    {
        public decimal GrossWeight { get; set; }
        public decimal TareWeight { get; set; }
        public decimal NetWeight { get; set; }
        public string Unit { get; set; }
        public bool IsStable { get; set; }
        public ScaleStatus Status { get; set; }
        public string PLUCode { get; set; }
        public string ItemName { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? TotalPrice { get; set; }
        public string RawData { get; set; }

        /// <summary>
        /// The net weight as it is typed into the till.
        /// </summary>
        public string FormattedWeight { get; set; }
    }
}
