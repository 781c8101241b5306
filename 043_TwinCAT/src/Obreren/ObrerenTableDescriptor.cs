using System.Collections.Generic;

namespace TwinCAT.Obreren;

/// <summary>
/// Describes an OBREREN table: either a set of parameters keyed by sub-index (<see cref="Entries"/>),
/// or an array whose elements all share one descriptor (<see cref="ArrayElement"/>).
/// </summary>
public sealed class ObrerenTableDescriptor
{
    public ObrerenTableDescriptor(byte id, string name, string displayName, IReadOnlyDictionary<byte, ObrerenSubIndexDescriptor> entries)
    {
        ID = id;
        Name = name;
        DisplayName = displayName;
        Entries = entries;
    }

    public ObrerenTableDescriptor(byte id, string name, string displayName, ObrerenSubIndexDescriptor arrayElement)
    {
        ID = id;
        Name = name;
        DisplayName = displayName;
        ArrayElement = arrayElement;
    }

    /// <summary>Gets the table ID.</summary>
    public byte ID { get; }

    /// <summary>Gets the name of the table.</summary>
    public string Name { get; }

    /// <summary>Gets the display name of the table.</summary>
    public string DisplayName { get; }

    /// <summary>Gets the parameters by sub-index (null for array tables).</summary>
    public IReadOnlyDictionary<byte, ObrerenSubIndexDescriptor>? Entries { get; }

    /// <summary>Gets the descriptor every element of an array table shares (null for parameter tables).</summary>
    public ObrerenSubIndexDescriptor? ArrayElement { get; }

    /// <summary>Gets the descriptor of a sub-index, or null if the table has none there.</summary>
    public ObrerenSubIndexDescriptor? GetSubIndex(byte subIndex)
    {
        if (Entries != null)
        {
            return Entries.TryGetValue(subIndex, out var descriptor) ? descriptor : null;
        }
        return ArrayElement;
    }
}
