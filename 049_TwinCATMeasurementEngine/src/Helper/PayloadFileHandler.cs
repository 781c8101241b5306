using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine.Helper;

/// <summary>
/// Reads payloads from files (JSON, or XML for .xml files).
/// </summary>
internal static class PayloadFileHandler
{
    /// <summary>False (and the error handler told) if the file is missing or does not hold a T.</summary>
    internal static bool TryReadFromFile<T>(string path, out T payload, Action<Exception> errorHandler) where T : IPayloadContent
    {
        payload = default;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        try
        {
            var format = string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase) ? SerializerType.Xml : SerializerType.Json;
            payload = SerializerFactory.Create(format).Deserialize<T>(File.ReadAllText(path), null);
            return payload != null;
        }
        catch (Exception ex)
        {
            errorHandler?.Invoke(ex);
            return false;
        }
    }
}
