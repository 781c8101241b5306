/*
 * Turns payload objects into JSON text with Newtonsoft.Json and back, sharing one settings object
 * across calls. Binary input is decoded as UTF-8, stripped of trailing zero bytes and passed to
 * the text path. Binary output is the UTF-8 bytes of the text output, so both forms carry the same
 * JSON.
 */
using System.Text;
using Newtonsoft.Json;

namespace TwinCAT.Measurement.Server.Client.Serializer;

/// <summary>
/// JSON serializer (UTF-8 without byte order mark); null properties are left out.
/// </summary>
public class PayloadJsonSerializer : PayloadSerializer, IPayloadSerializer, IGenericValueParser
{
    /// <summary>
    /// Replace makes deserialization build new objects and collections instead of filling ones a
    /// constructor already created, so entries added by a constructor are not kept alongside those
    /// from the JSON.
    /// </summary>
    private static readonly JsonSerializerSettings SETTINGS = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };

    public bool CanSerializeText => true;

    public bool CanSerializeBinary => true;

    public T Deserialize<T>(string Text, AdsVersion? ProtocolVersion = null) where T : IPayloadContent
        => (T)Deserialize(typeof(T), Text, ProtocolVersion);

    public T Deserialize<T>(ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null) where T : IPayloadContent
        => (T)Deserialize(typeof(T), Data, ProtocolVersion);

    public object Deserialize(Type TargetType, string Text, AdsVersion? ProtocolVersion = null)
        => JsonConvert.DeserializeObject(Text, TargetType, SETTINGS)!;

    /// <summary>
    /// Trailing '\0' characters are cut after decoding, so a zero-padded buffer still parses; zeros
    /// inside the text are left as they are.
    /// </summary>
    public override object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null)
        => Deserialize(TargetType, Encoding.UTF8.GetString(Data.Span).TrimEnd('\0'), ProtocolVersion);

    public byte[] SerializeBinary(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
        => Encoding.UTF8.GetBytes(SerializeToString(Payload, ProtcolVersion));

    public string SerializeToString(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
        => JsonConvert.SerializeObject(Payload, SETTINGS);
}
