using System;
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// How a device notification is sent.
    /// </summary>
    public enum AdsTransMode
    {
        None = 0,
        ClientCycle = 1,
        ClientOnChange = 2,
        /// <summary>The server sends the value cyclically.</summary>
        Cyclic = 3,
        /// <summary>The server sends the value cyclically (alias of <see cref="Cyclic"/>).</summary>
        ServerCycle = Cyclic,
        /// <summary>The server sends the value when it changes.</summary>
        OnChange = 4,
        /// <summary>The server sends the value when it changes (alias of <see cref="OnChange"/>).</summary>
        ServerOnChange = OnChange,
        CyclicInContext = 5,
        OnChangeInContext = 6,
    }
}
