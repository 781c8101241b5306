using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A symbol that is accessed by ADS index group and index offset.
    /// </summary>
    public interface IAdsSymbol : ISymbol
    {
        uint IndexGroup { get; }

        uint IndexOffset { get; }
    }
}
