using System.Diagnostics;

namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Defines the PLC type name of a property
/// </summary>
[DebuggerDisplay("{Value}")]
public class TcTypeName : ClientAttribute
{
    public const string KEY = "TcTypeName";

    public TcTypeName(string value) : base(value) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}
