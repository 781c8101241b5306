using System;

namespace TwinCAT.Ams
{
    /// <summary>
    /// An ADS request or response header that marshals itself into the payload of an AMS command.
    /// </summary>
    public interface ITcAdsHeader
    {
        /// <summary>Writes the header to <paramref name="destination"/> and returns the count of bytes written.</summary>
        int Marshal(Span<byte> destination);

        /// <summary>Count of bytes that <see cref="Marshal"/> writes.</summary>
        int MarshalSize { get; }
    }
}
