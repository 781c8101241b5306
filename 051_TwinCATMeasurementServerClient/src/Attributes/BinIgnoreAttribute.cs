namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Represents an attribute that can be used to specify that a property should be ignored during binary serialization.
/// </summary>
public class BinIgnoreAttribute : Attribute
{
}
