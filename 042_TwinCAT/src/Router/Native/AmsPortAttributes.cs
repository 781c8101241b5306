using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// Attributes of an AMS port.
    /// </summary>
    [Flags]
    public enum AmsPortAttributes : uint
    {
        DEFAULT = 0,
        /// <summary>The port is a client port.</summary>
        Client = 0x0001,
        /// <summary>The port is a server port.</summary>
        Server = 0x0002,
        /// <summary>The port offers symbols.</summary>
        HasSymbols = 0x0004,
        Symbols = HasSymbols,
        /// <summary>The port is synchronized.</summary>
        IsSync = 0x0008,
        Synchronized = IsSync,
        /// <summary>The port is only reachable secured (ADS secure).</summary>
        AdsSecure = 0x0010,
        Secure = AdsSecure,
        Secured = AdsSecure,
        /// <summary>The port replies to transmissions.</summary>
        ReplyTransm = 0x0020,
    }
}
