/*
 * Maps a SerializerType to a single shared instance of each serializer class, created lazily on
 * first request; an unrecognized type returns null.
 */
using System.Xml.Serialization;

namespace TwinCAT.Measurement.Server.Client.Serializer;

public static class SerializerFactory
{
    public static IPayloadSerializer? Create(SerializerType type)
    {
        return type switch
        {
            SerializerType.Bin => Cache<PayloadBINCachedSerializer>.Instance,
            SerializerType.Xml => Cache<PayloadXMLSerializer>.Instance,
            SerializerType.Json => Cache<PayloadJsonSerializer>.Instance,
            _ => null,
        };
    }

    /// <summary>
    /// Each closed generic Cache&lt;T&gt; has its own static field, so every serializer class keeps
    /// a separate instance.
    /// </summary>
    private class Cache<T> where T : class, new()
    {
        private static T? _Instance;
        public static T Instance => _Instance ?? (_Instance = new T());
    }
}
