/*
 * Serializes any payload to bytes with the serializer chosen by type, and passes the protocol
 * version on to it.
 */
namespace TwinCAT.Measurement.Server.Client.Serializer;
public static class IPayloadContentExtension
{
    public static byte[] ToByteArray(this IPayloadContent content, SerializerType type, AdsVersion? ProtocolVersion)
    {
        return SerializerFactory.Create(type).SerializeBinary(content, ProtocolVersion);
    }
}
