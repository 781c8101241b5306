using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The symbol version of a device has changed (the symbols were reloaded).
    /// </summary>
    public class AdsSymbolVersionChangedEventArgs : EventArgs
    {
        public AdsSymbolVersionChangedEventArgs(uint symbolVersion)
        {
            SymbolVersion = symbolVersion;
        }

        public uint SymbolVersion { get; }
    }
}
