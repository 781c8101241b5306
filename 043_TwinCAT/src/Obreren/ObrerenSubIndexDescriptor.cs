using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Describes one parameter (sub-index) of an OBREREN table: its names, data type, access mode and
/// an optional converter from the raw value to a readable one.
/// </summary>
public sealed class ObrerenSubIndexDescriptor
{
    public ObrerenSubIndexDescriptor(string name, string displayName, Type type, ObrerenAccessMode access = ObrerenAccessMode.ReadWrite, Func<object, object>? conv = null)
    {
        Name = name;
        DisplayName = displayName;
        Type = type;
        AccessMode = access;
        Converter = conv;
    }

    /// <summary>Gets the name of the parameter.</summary>
    public string Name { get; }

    /// <summary>Gets the display name of the parameter.</summary>
    public string DisplayName { get; }

    /// <summary>Gets the data type of the raw value.</summary>
    public Type Type { get; }

    /// <summary>Gets the access mode of the parameter.</summary>
    public ObrerenAccessMode AccessMode { get; }

    /// <summary>Gets the converter from the raw value to a readable value, if any.</summary>
    public Func<object, object>? Converter { get; }
}
