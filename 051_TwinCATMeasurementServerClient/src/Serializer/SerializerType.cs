namespace TwinCAT.Measurement.Server.Client.Serializer;

/// <summary>
/// Format in which a client writes its payloads and reads the server's answers.
/// </summary>
public enum SerializerType : uint
{
    Bin = 0,
    Xml = 1,
    Json = 2,
    MessagePack = 3,
}
