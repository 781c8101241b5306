namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Attribute to specify binary encoding type of enum within struct or classes
/// </summary>
public class EnumTypeAttribute : Attribute
{
    /// <summary>
    /// Any Type is accepted; nothing here checks that enumType is an enum.
    /// </summary>
    public EnumTypeAttribute(Type enumType)
    {
        EnumType = enumType;
    }

    public Type EnumType { get; }
}
