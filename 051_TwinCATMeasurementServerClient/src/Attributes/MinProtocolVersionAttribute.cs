namespace TwinCAT.Measurement.Server.Client.Attributes;
/// <summary>
/// Represents an attribute that specifies the minimum protocol version required for a feature.
/// </summary>
public class MinProtocolVersionAttribute : Attribute
{
    public AdsVersion Version { get; }
    public MinProtocolVersionAttribute(string Version)
    {
        // The version string is parsed once, when the attribute is constructed.
        this.Version = new AdsVersion(Version);
    }
}
