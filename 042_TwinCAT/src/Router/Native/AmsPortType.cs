using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// The kind of an AMS port.
    /// </summary>
    public enum AmsPortType
    {
        Unknown = 0,
        /// <summary>A port of the TwinCAT system.</summary>
        TwinCAT = 1,
        /// <summary>A variable (dynamically assigned) port.</summary>
        Variable = 2,
    }
}
