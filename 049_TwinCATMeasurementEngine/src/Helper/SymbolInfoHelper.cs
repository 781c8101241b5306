/*
 * Converts array infos to dimension lengths and adds BOOL or ULINT symbols to a symbol info
 * generator, with the ADS type guids looked up once when the class is first used.
 */
namespace TwinCAT.Measurement.Engine.Helper;

/// <summary>
/// Helpers for symbols and the symbol info generator.
/// </summary>
internal static class SymbolInfoHelper
{
    /// <summary>
    /// Computed once and shared by every later call.
    /// </summary>
    private static readonly Guid BOOL_GUID = EAlyDataTypeConverter.ToAdsTypeGuid(EAlyDataType.BOOL_);
    private static readonly Guid ULINT_GUID = EAlyDataTypeConverter.ToAdsTypeGuid(EAlyDataType.ULINT_);

    /// <summary>The element count of each dimension.</summary>
    internal static long[] ToLengthArray(ITcArrayInfoCollection arrayInfos) =>
        arrayInfos == null ? Array.Empty<long>() : arrayInfos.ToLengthArray();

    /// <summary>
    /// Same as AddNewSymbol with the data type fixed; the ULINT variant differs only in the guid.
    /// </summary>
    internal static void AddNewSymbol_BOOL(ITcAdsSymbolInfoGen symGen, string name, int port, uint indexGroup, uint indexOffset, ITcPropertyCollection properties, string comment)
        => symGen.AddNewSymbol(name, BOOL_GUID, port, indexGroup, indexOffset, properties, comment);

    internal static void AddNewSymbol_ULINT(ITcAdsSymbolInfoGen symGen, string name, int port, uint indexGroup, uint indexOffset, ITcPropertyCollection properties, string comment)
        => symGen.AddNewSymbol(name, ULINT_GUID, port, indexGroup, indexOffset, properties, comment);
}
