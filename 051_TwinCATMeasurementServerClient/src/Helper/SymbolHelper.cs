namespace TwinCAT.Measurement.Server.Client.Helper;

/// <summary>
/// Builds the feature symbols of stores and data pools from symbols.
/// </summary>
public static class SymbolHelper
{
    /// <summary>
    /// One feature symbol per symbol, carrying the features given: size, addresses (index group and offset)
    /// and access rights (read only); the frame active flag is only marked.
    /// </summary>
    public static PayloadCollection<FeatureSymbol> CreateFeatureSymbols(IEnumerable<Symbol> symbols, FeaturesFlags features)
    {
        var result = new PayloadCollection<FeatureSymbol>();
        foreach (var symbol in symbols)
        {
            result.Add(new FeatureSymbol
            {
                Features = (uint)features,
                Name = symbol.Name,
                Size = features.HasFlag(FeaturesFlags.Size) ? symbol.Size : 0,
                IndexGroup = features.HasFlag(FeaturesFlags.Addresses) ? symbol.IndexGroup : 0,
                IndexOffset = features.HasFlag(FeaturesFlags.Addresses) ? symbol.IndexOffset : 0,
                AccessRights = features.HasFlag(FeaturesFlags.AccessRights) ? 1u : 0u,
            });
        }
        return result;
    }
}
