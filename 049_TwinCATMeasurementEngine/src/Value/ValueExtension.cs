using System.Globalization;
using System.Reflection;

namespace TwinCAT.Measurement.Engine.Value;

/// <summary>
/// Converts values between text, bytes and CLR values: with the <see cref="IValueConverter"/> registered for the type guid
/// (<see cref="TypeGuidAttribute"/>), else with the type itself.
/// </summary>
internal static class ValueExtension
{
    private static readonly Dictionary<Guid, IValueConverter> CONVERTERS = typeof(ValueExtension).Assembly.GetTypes()
        .Where(t => !t.IsAbstract && typeof(IValueConverter).IsAssignableFrom(t))
        .SelectMany(t => t.GetCustomAttributes<TypeGuidAttribute>().Select(a => (a.Guid, Type: t)))
        .GroupBy(c => c.Guid)
        .ToDictionary(g => g.Key, g => (IValueConverter)Activator.CreateInstance(g.First().Type));

    private static IValueConverter Converter(ITcType type)
        => type != null && CONVERTERS.TryGetValue(type.ResolveAliasType().Guid, out var converter) ? converter : null;

    internal static bool TryConvertFromText(ITcType type, string text, out byte[] value)
    {
        if (Converter(type) is IValueConverter converter)
            return converter.TryFromString(text, out value, CultureInfo.InvariantCulture);
        if (type != null) return type.TryConvertFromText(text, out value);
        value = null;
        return false;
    }

    internal static bool TryConvertFromText(Guid typeGuid, string text, out byte[] value, CultureInfo culture)
    {
        if (CONVERTERS.TryGetValue(typeGuid, out var converter))
            return converter.TryFromString(text, out value, culture);
        value = null;
        return false;
    }

    /// <summary>The bytes of the text; throws <see cref="EngineException_InvalidWrite"/> if it does not fit the type.</summary>
    internal static byte[] ConvertFromText(ITcType type, string text)
        => TryConvertFromText(type, text, out var value) && value != null ? value
           : throw new EngineException_InvalidWrite($"'{text}' is no value of '{type?.Name}'.");

    internal static object ConvertToAtomic(ITcType type, byte[] value)
        => Converter(type) is IValueConverter converter && value != null ? converter.GetAtomicValue(value) : type?.ConvertToAtomic(value);
}
