namespace TwinCAT.SystemService
{
    /// <summary>
    /// Coupler category
    /// </summary>
    public enum CouplerCategory : short
    {
        /// <summary>
        /// Backed by short; numeric values must stay stable.
        /// </summary>
        Highend = 0,
        Economy = 1,
        LowCost = 2
    }
}
