namespace TwinCAT.Measurement.Engine.Definition;

/// <summary>
/// Display name of the elements of a dynamic array: one part per dimension (or one for all); an element is named by the
/// parts with their indices, e.g. "Channel[2]". A part holding "{0}" takes its index there instead.
/// </summary>
public readonly struct DynamicName
{
    private readonly string[] _Parts;

    private DynamicName(string[] parts) => _Parts = parts;

    public bool IsEmpty => _Parts == null || _Parts.All(string.IsNullOrEmpty);

    public static DynamicName FromString(string name) => new(string.IsNullOrEmpty(name) ? null : new[] { name });

    public static DynamicName FromEnumerable(IEnumerable<string> names) => new(names?.Where(n => !string.IsNullOrEmpty(n)).ToArray());

    public string GetDisplayNameForIndex(long[] index)
    {
        if (IsEmpty) return string.Empty;
        if (_Parts.Length == 1 || index == null || index.Length != _Parts.Length)
            return Named(_Parts[0], index ?? Array.Empty<long>());
        return string.Join(".", _Parts.Select((part, i) => Named(part, new[] { index[i] })));
    }

    private static string Named(string part, long[] index) =>
        part.Contains("{0}") ? string.Format(part, index.Cast<object>().ToArray()) : index.Length == 0 ? part : $"{part}[{string.Join(",", index)}]";

    public override string ToString() => IsEmpty ? string.Empty : string.Join(".", _Parts);
}
