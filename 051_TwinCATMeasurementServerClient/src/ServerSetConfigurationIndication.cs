using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Sends the server configuration
/// </summary>
[XmlType("SrvSetCfgInd")]
[JsonObject("SrvSetCfgInd")]
public class ServerSetConfigurationIndication : IPayloadContent
{
    /// <summary>
    /// Gets the updated server configuration payload.
    /// </summary>
    [PropertyOrder(1)]
    public Server Server { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerSetConfigurationIndication"/> class.
    /// </summary>
    public ServerSetConfigurationIndication()
    {
        // A new Server keeps the property non-null when an empty indication is serialized or
        // filled by a deserializer.
        this.Server = new Server();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerSetConfigurationIndication"/> class with a server configuration.
    /// </summary>
    /// <param name="server">The server configuration payload.</param>
    public ServerSetConfigurationIndication(Server server)
    {
        // Stored as given, with no copy and no null check.
        this.Server = server;
    }
}
