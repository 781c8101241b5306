/*
 * Holds byte lengths for a class or property, each optionally tied to a protocol version, and
 * picks the length that applies to a given AdsVersion.
 */
namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Attribute to specify that a attribute should always fill to the given length
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public class FixedLengthAttribute : Attribute
{
    public uint Length { get; }

    public string Version { get; }

    public FixedLengthAttribute(uint length, string version = "")
    {
        Length = length;
        Version = version;
    }
}

public static class FixedLengthAttributesExtension
{
    /// <summary>
    /// A versioned attribute takes priority over an unversioned one: it picks the highest version
    /// that is not above the requested one. For example, with lengths 8 (no version), 16 (version
    /// 2.0) and 24 (version 3.0), requesting 2.5 gives 16 and requesting 1.0 gives 8.
    /// </summary>
    public static uint GetFixedByteSize(this IEnumerable<FixedLengthAttribute> lengthAttributes, AdsVersion version)
    {
        uint result = 0;
        // uint.MaxValue means no versioned match has been found yet, so the unversioned length is
        // returned; if several unversioned attributes exist, the last one wins.
        uint versioned = uint.MaxValue;
        AdsVersion res = new AdsVersion();
        foreach (var sizeAttr in lengthAttributes)
        {
            if (string.IsNullOrEmpty(sizeAttr.Version))
            {
                result = sizeAttr.Length;
            }
            else
            {
                AdsVersion Ads = new AdsVersion(sizeAttr.Version);
                if (Ads > res && Ads <= version)
                {
                    res = Ads;
                    versioned = sizeAttr.Length;
                }
            }
        }

        if (versioned == uint.MaxValue)
        {
            return result;
        }
        return versioned;
    }
}
