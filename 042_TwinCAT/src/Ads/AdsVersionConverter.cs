using System;

namespace TwinCAT.Ads;

/// <summary>
/// Conversion routine to convert from .net type <see cref="Version"/> to <see cref="AdsVersion"/> and vice versa.
/// </summary>
public static class AdsVersionConverter
{
    /// <summary>
    /// Converts the <see cref="AdsVersion"/> object into a standard .net <see cref="Version"/> object.
    /// </summary>
    /// <param name="adsVersion">AdsVersion.</param>
    /// <returns>Version.</returns>
    /// <exception cref="ArgumentNullException">adsVersion</exception>
    public static Version Convert(AdsVersion adsVersion)
    {
        if (adsVersion == null)
        {
            throw new ArgumentNullException(nameof(adsVersion));
        }
        else
        {
            // Build comes through the short property, so a stored build above 32767 arrives
            // negative. Version's constructor rejects that with ArgumentOutOfRangeException.
            return new Version(adsVersion.Version, adsVersion.Revision, adsVersion.Build);
        }
    }

    /// <summary>
    /// Converts the specified .net <see cref="Version"/> object into a <see cref="AdsVersion"/> object.
    /// </summary>
    /// <param name="version">Object that will be converted.</param>
    /// <returns>AdsVersion.</returns>
    /// <exception cref="ArgumentNullException">version</exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static AdsVersion Convert(Version version)
    {
        if (version is null)
        {
            throw new ArgumentNullException(nameof(version));
        }

        // Revision is -1 only when the Version has no fourth component. A four-part version has no
        // place in the 4-byte layout.
        if (version.Revision != -1)
        {
            throw new ArgumentOutOfRangeException(nameof(version), "Revision number not supported by AdsVersion object!");
        }

        // A two-part Version has Build -1, which the AdsVersion constructor rejects as out of
        // range; so a missing build is taken as 0, e.g. new Version(1, 2) becomes 1.2.0.
        return new AdsVersion(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build);
    }
}
