/*
 * Serializes an engine payload to a JSON or XML string, getting a new serializer of that kind from
 * the client library's factory on each call.
 */
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine.Extensions;

public static class EnginePayloadSerializer
{
    public static string ToJsonString(IEnginePayload payload)
    {
        return SerializerFactory.Create(SerializerType.Json).SerializeToString(payload);
    }

    public static string ToXmlString(IEnginePayload payload)
    {
        return SerializerFactory.Create(SerializerType.Xml).SerializeToString(payload);
    }
}
