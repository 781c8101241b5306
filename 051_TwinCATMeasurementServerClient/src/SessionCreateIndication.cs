using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication to create a session
/// </summary>
[XmlRoot("SsnCreateInd")]
[JsonObject("SsnCreateInd")]
public class SessionCreateIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets or sets the session.
    /// </summary>
    [PropertyOrder(2)]
    public Session Session { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SessionCreateIndication"/> class.
    /// </summary>
    public SessionCreateIndication()
    {
        // Session is never null after this constructor, so callers can fill it directly. Flags
        // stays 0 until set.
        this.Session = new Session();
    }
}
