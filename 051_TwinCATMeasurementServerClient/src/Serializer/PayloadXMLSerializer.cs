/*
 * Converts payloads to and from XML text or UTF-8 bytes using XmlSerializer, writing unindented
 * output with no XML declaration and no xmlns attributes. Serializers are cached per type. The
 * first request for a type from this assembly builds serializers for every concrete, non-generic
 * IPayloadContent type of that assembly in one FromTypes call and caches them all. The typed
 * Deserialize overloads delegate to the Type-based ones and throw ArgumentException when the
 * result is not of the requested type.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TwinCAT.Measurement.Server.Client.Serializer;

/// <summary>
/// XML Serializer
/// </summary>
public class PayloadXMLSerializer : PayloadSerializer, IPayloadSerializer, IGenericValueParser
{
    /// <summary>
    /// Cache for XmlSerializer instances
    /// </summary>
    private static readonly ConcurrentDictionary<Type, XmlSerializer> SerializerCache = new();

    /// <summary>
    /// Xml writer settings
    /// </summary>
    private static readonly XmlWriterSettings XML_SETTINGS = new XmlWriterSettings()
    {
        Indent = false,
        Encoding = new UTF8Encoding(false),
        OmitXmlDeclaration = true
    };

    /// <summary>
    /// Xml namespaces to remove
    /// </summary>
    private static readonly XmlSerializerNamespaces XML_NAMESPACE = InitNameSpaces();

    /// <summary>
    /// Returns (an cached) XmlSerializer for a given type
    /// </summary>
    /// <param name="payloadType"></param>
    /// <returns></returns>
    private static XmlSerializer GetXMLSerizalizer(Type payloadType)
    {
        if (SerializerCache.TryGetValue(payloadType, out var serializer))
        {
            return serializer;
        }
        // Only types from this library's own assembly take the batch path; any other type gets a
        // single serializer further down.
        if (payloadType.Assembly == typeof(PayloadXMLSerializer).Assembly)
        {
            var allTypes = GetAllPayloads(payloadType);
            // FromTypes returns its serializers in the same order as the input types, which the
            // index-based loop relies on.
            var serializers = XmlSerializer.FromTypes(allTypes);
            for (int i = 0; i < allTypes.Length; i++)
            {
                // TryAdd keeps an entry that another thread may already have stored for the same
                // type.
                SerializerCache.TryAdd(allTypes[i], serializers[i]);
            }
        }
        // Covers types the batch skipped, such as a type from another assembly or an abstract,
        // generic or non-payload type requested directly.
        serializer = SerializerCache.GetOrAdd(payloadType, static t => new XmlSerializer(t));
        return serializer;
    }

    /// <summary>
    /// Gets Array of all payloadtypes from the same assembly like the payload type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private static Type[] GetAllPayloads(Type type) =>
         type.Assembly.GetTypes().Where(IsPayloadType).ToArray();

    /// <summary>
    /// returns true, if the specified type implements <see cref="IPayloadContent"/>
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private static bool IsPayloadType(Type type)
    {
        // GetInterfaces includes inherited interfaces, so a type also counts if a base class
        // implements IPayloadContent.
        return !type.IsAbstract && !type.IsGenericType && type.GetInterfaces().Any(x => x == typeof(IPayloadContent));
    }

    /// <summary>
    /// Initializes an Instance of <see cref="XmlSerializerNamespaces"/> for serialization.
    /// Currently Empty, to remove the xmlns properties in the serialized xml
    /// </summary>
    /// <returns></returns>
    private static XmlSerializerNamespaces InitNameSpaces()
    {
        var ns = new XmlSerializerNamespaces();
        // Mapping the empty prefix to the empty namespace makes XmlSerializer leave out its
        // default xsi and xsd namespace declarations.
        ns.Add("", "");
        return ns;
    }
    /// <inheritdoc />
    public bool CanSerializeText => true;

    /// <inheritdoc />
    public bool CanSerializeBinary => true;

    /// <inheritdoc />
    public T Deserialize<T>(string Text, AdsVersion? ProtocolVersion = null)
        where T : IPayloadContent
    {
        var obj = Deserialize(typeof(T), Text, ProtocolVersion);
        if (obj is T res)
        {
            return res;
        }
        // The message includes the full input text, so it can be long for large payloads.
        throw new ArgumentException($"{Text} could not be Deserialized to {typeof(T).Name}");
    }

    /// <inheritdoc />
    public T Deserialize<T>(ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null)
        where T : IPayloadContent
    {
        var obj = Deserialize(typeof(T), Data, ProtocolVersion);
        if (obj is T res)
        {
            return res;
        }
        // The bytes are decoded as UTF-8 only to build the error message.
        throw new ArgumentException($"{Encoding.UTF8.GetString(Data.ToArray())} could not be Deserialized to {typeof(T).Name}");
    }

    /// <inheritdoc />
    public object Deserialize(Type TargetType, string Text, AdsVersion? ProtocolVersion = null)
    {
        using (var stringReader = new StringReader(Text))
        {
            var ser = GetXMLSerizalizer(TargetType);
            return ser.Deserialize(stringReader);
        }
    }

    /// <inheritdoc />
    public override object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null)
    {
        using (var stream = new ByteMemoryStream(Data))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            var ser = GetXMLSerizalizer(TargetType);
            // XmlSerializer reads the raw stream, so the XML reader determines the encoding from
            // the bytes themselves.
            return ser.Deserialize(stream);
        }
    }
    /// <inheritdoc />
    public byte[] SerializeBinary(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
    {
        var ser = GetXMLSerizalizer(Payload.GetType());
        using (var stream = new MemoryStream())
        {
            using (var writer = XmlWriter.Create(stream, XML_SETTINGS))
            {
                ser.Serialize(writer, Payload, XML_NAMESPACE);
            }
            // This runs after the writer's using block has disposed and flushed it, so the array
            // holds the complete document; it has no byte order mark because the UTF8Encoding was
            // created with false.
            return stream.ToArray();
        }
    }
    /// <inheritdoc />
    public string SerializeToString(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
    {
        var ser = GetXMLSerizalizer(Payload.GetType());
        using (StringWriter textWriter = new StringWriter())
        using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, XML_SETTINGS))
        {
            ser.Serialize(xmlWriter, Payload, XML_NAMESPACE);
            return textWriter.ToString();
        }
    }
}
