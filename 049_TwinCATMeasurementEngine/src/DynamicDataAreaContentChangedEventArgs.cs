/*
 * Carries the data for a content-change event: the symbol infos that now make up a dynamic data
 * area, and the ones removed from it, each set once and read-only.
 */
namespace TwinCAT.Measurement.Engine
{
    internal class DynamicDataAreaContentChangedEventArgs : EventArgs
    {
        internal readonly IEnumerable<DynamicDataAreaSymbolInfo> Content;
        internal readonly IEnumerable<DynamicDataAreaSymbolInfo> Removed;
        internal DynamicDataAreaContentChangedEventArgs(IEnumerable<DynamicDataAreaSymbolInfo> content, IEnumerable<DynamicDataAreaSymbolInfo> removed)
        {
            Content = content;
            Removed = removed;
        }
    }
}
