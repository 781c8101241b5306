namespace TwinCAT.Measurement.Server.Client.Serializer;

/// <summary>
/// Writes payloads to bytes or text and reads them back.
/// </summary>
public interface IPayloadSerializer
{
    bool CanSerializeText { get; }

    bool CanSerializeBinary { get; }

    T Deserialize<T>(string Text, AdsVersion? ProtocolVersion = null) where T : IPayloadContent;

    T Deserialize<T>(ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null) where T : IPayloadContent;

    object Deserialize(Type TargetType, string Text, AdsVersion? ProtocolVersion = null);

    object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null);

    byte[] SerializeBinary(IPayloadContent Payload, AdsVersion? ProtcolVersion = null);

    string SerializeToString(IPayloadContent Payload, AdsVersion? ProtcolVersion = null);
}

/// <summary>
/// A serializer that reads a payload of a type only known at run time.
/// </summary>
public interface IGenericValueParser
{
    object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null);
}

/// <summary>
/// Base of the payload serializers.
/// </summary>
public abstract class PayloadSerializer
{
    public abstract object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null);
}

/// <summary>
/// Read-only stream over a block of memory.
/// </summary>
internal sealed class ByteMemoryStream : MemoryStream
{
    public ByteMemoryStream(ReadOnlyMemory<byte> data) : base(data.ToArray(), false)
    {
    }
}
