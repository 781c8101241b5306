using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Converters from raw OBREREN parameter values to readable values (see <see cref="ObrerenSubIndexDescriptor.Converter"/>).
/// </summary>
public static class ObrerenValueConverters
{
    /// <summary>Converts an integer value to the enum value <typeparamref name="T"/>.</summary>
    public static Func<object, object> ToEnum<T>() where T : struct, Enum
        => value => Enum.ToObject(typeof(T), value);

    /// <summary>Seconds since 1970-01-01 to a <see cref="DateTimeOffset"/>.</summary>
    public static readonly Func<object, object> UnixSecondsToDateTimeOffset = value => DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(value));

    /// <summary>Seconds to a <see cref="TimeSpan"/>.</summary>
    public static readonly Func<object, object> SecondsToTimeSpan = value => TimeSpan.FromSeconds(Convert.ToDouble(value));

    /// <summary>Minutes to a <see cref="TimeSpan"/>.</summary>
    public static readonly Func<object, object> MinutesToTimeSpan = value => TimeSpan.FromMinutes(Convert.ToDouble(value));

    /// <summary>A port range (first port in the low word, last port in the high word) to "first-last".</summary>
    public static readonly Func<object, object> PortRangeToString = value =>
    {
        var range = Convert.ToUInt32(value);
        return $"{range & 0xFFFF}-{range >> 16}";
    };
}
