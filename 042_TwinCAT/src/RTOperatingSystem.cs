namespace TwinCAT;

using System;
using TwinCAT.Ads;
using System.ComponentModel;

/// <summary>
/// Operating system specification.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class RTOperatingSystem : IFormattable
{
    /// <summary>
    /// The initializers give defaults that the constructors mostly overwrite. The Version-only
    /// constructor keeps the Empty OS from here.
    /// </summary>
    OperatingSystem2 _os = OperatingSystem2.Empty;
    Version _tcVersion = new Version();

    /// <summary>
    /// Creates a new <see cref="RTOperatingSystem"/> instance from the given information.
    /// </summary>
    /// <param name="windowsSystem">Native windows protocol operating system representation</param>
    /// <param name="twinCATVersion">TwinCAT version</param>
    public RTOperatingSystem(OperatingSystem2 windowsSystem, Version twinCATVersion)
    {
        _os = windowsSystem;
        // A null TwinCAT version is replaced by 0.0, so TcVersion is non-null after this
        // constructor.
        if(twinCATVersion != null)
        {
            _tcVersion = twinCATVersion;
        }
        else
        {
            _tcVersion = new Version();
        }
    }

    /// <summary>
    /// Creates a new <see cref="RTOperatingSystem"/> instance from the given information.
    /// </summary>
    /// <param name="osName">Operating system name</param>
    /// <param name="osVersion">Version of operating system</param>
    /// <param name="twinCATVersion">TwinCAT version</param>
    public RTOperatingSystem(string osName, Version osVersion, Version twinCATVersion)
    {
        // Unrecognised OS names produce OperatingSystem2.Empty rather than a null _os. Here the
        // TwinCAT version is stored as given, including null.
        _os = OperatingSystemConverter.ParseShortVersionString(osName, osVersion);
        _tcVersion = twinCATVersion;
    }

    /// <summary>
    /// Creates a new <see cref="RTOperatingSystem"/> instance from the given information.
    /// </summary>
    /// <param name="twinCATVersion">TwinCAT version</param>
    public RTOperatingSystem(Version twinCATVersion)
    {
        if (twinCATVersion == null)
        {
            throw new ArgumentNullException("twinCATVersion");
        }

        _tcVersion = twinCATVersion;
    }

    /// <summary>
    /// The private constructor backs Empty. Its values are Unknown platform, version 0.0 and
    /// TwinCAT 0.0.
    /// </summary>
    RTOperatingSystem()
    {
        _os = OperatingSystem2.Empty;
        _tcVersion = new Version();
    }

    /// <summary>
    /// Gets an empty version of <see cref="RTOperatingSystem"/>
    /// Is used if version information is not supported.
    /// </summary>
    public static RTOperatingSystem Empty
    {
        get { return new RTOperatingSystem(); }
    }

    /// <summary>
    /// Gets the platform
    /// </summary>
    public RTPlatform Platform
    {
        get { return _os.Platform; }
    }

    /// <summary>
    /// Gets an value indicating that this instance was not initialized.
    /// </summary>
    public bool IsEmpty
    {
        // This compares by value through operator==, not by reference, because Empty returns a new
        // instance each time. Any instance with OS version 0.0 and TwinCAT 0.0 counts as empty.
        get { return this == Empty; }
    }

    /// <summary>
    /// Gets the operating system.
    /// </summary>
    public OperatingSystem2 RTOS
    {
        get { return _os; }
    }

    /// <summary>
    /// Gets the operating system.
    /// </summary>
    public OperatingSystem OS
    {
        get { return _os.OperatingSystem; }
    }

    /// <summary>
    /// Gets the TwinCAT ADS version
    /// </summary>
    public Version TcVersion
    {
        get { return _tcVersion; }
    }

    /// <summary>
    /// Gets a value indicating if a operating system is specified
    /// </summary>
    public bool HasOperatingSystemInfo
    {
        get { return _os != null; }
    }

    /// <summary>
    /// Returns true if the device is identified as a Privalix device
    /// </summary>
    public bool IsPrivalixSystem
    {
        get
        {
            // The result is true only when a non-default TwinCAT version is set and either no OS
            // is known or the OS maps to PlatformID.Unix.
            return (_os == null) && (_tcVersion != new Version()) ||
                                    (_os != null) && (_os.OperatingSystem.Platform == PlatformID.Unix) && (_tcVersion != new Version());
        }
    }

    /// <summary>
    /// Gets the operating system version
    /// </summary>
    public Version OSVersion
    {
        get { return _os.OperatingSystem.Version; }
    }

    /// <summary>
    /// sets the TwinCAT version
    /// </summary>
    public void SetTwinCATVersion(Version version)
    {
        _tcVersion = version;
    }

    /// <summary>
    /// sets the operating system version
    /// </summary>
    public void SetOperatingSystem(OperatingSystem2 os)
    {
        _os = os;
    }

    /// <summary>
    /// Checks if the instance equals the given object by version.
    /// </summary>
    /// <param name="obj">Object to evaluate equality</param>
    /// <returns>True if the given object is of the same version</returns>
    public override bool Equals(object obj)
    {
        // Equality compares only the OS version and the TwinCAT version, not the platform. Two
        // systems with different platforms but equal versions are therefore equal.
        if (obj == null) return false;

        if (GetType() != obj.GetType()) return false;

        var test = (RTOperatingSystem)obj;
        if (test.OSVersion != OSVersion) return false;
        if (test.TcVersion != TcVersion) return false;
        return true;
    }

    /// <summary>
    /// Checks if the instances are of the same version.
    /// </summary>
    /// <param name="o1">Object to evaluate by version</param>
    /// <param name="o2">Object to evaluate by version</param>
    /// <returns>True if the given objets are of the same version</returns>
    public static bool operator==(RTOperatingSystem o1, RTOperatingSystem o2)
    {
        // A null left operand is handled here so that o1.Equals is never called on null.
        if (Object.Equals(o1, null))
        {
            if (Object.Equals(o2, null))
                return true;

            return false;
        }

        return o1.Equals(o2);
    }

    /// <summary>
    /// Checks if the instances are not of the same version.
    /// </summary>
    /// <param name="o1">Object to evaluate by version</param>
    /// <param name="o2">Object to evaluate by version</param>
    /// <returns>True if the given objets are not of the same version</returns>
    public static bool operator !=(RTOperatingSystem o1, RTOperatingSystem o2)
    {
        return !(o1 == o2);
    }

    /// <summary>
    /// Get the hash code of this instance.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode()
    {
        // The hash mixes in the whole OS object, while Equals looks only at the versions. This
        // combines two primes: ((10*91)+osHash)*91 + tcHash.
        int hashCode = 10;
        var osHash = 0;
        if(_os != null)
        {
            osHash = _os.GetHashCode();
        }
        hashCode = 91 * hashCode + osHash;
        hashCode = 91 * hashCode + _tcVersion.GetHashCode();
        return hashCode;
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="osVersion">Operating system verison</param>
    /// <param name="twinCATVersion">TwinCAT version</param>
    /// <returns>New instance</returns>
    public static RTOperatingSystem Create(string platform, Version osVersion, Version twinCATVersion)
    {
        RTPlatform rtPlatform = RTPlatform.Unknown;
        // A failed parse leaves rtPlatform as Unknown, so unrecognised names still produce an
        // instance with platform Unknown.
        RTPlatformConverter.TryParseRTPlatform(platform, out rtPlatform);
        OperatingSystem2 os = new OperatingSystem2(rtPlatform, osVersion);
        return new RTOperatingSystem(os, twinCATVersion);
    }

    /// <summary>
    /// The full name
    /// </summary>
    public string FullOSName
    {
        get
        {
            return ToString("x", null);
        }
    }

    /// <summary>
    /// The short name
    /// </summary>
    public string ShortOSName
    {
        get
        {
            return ToString("g", null);
        }
    }


    /// <summary>
    /// Returns the string presentation:
    /// <br/>short os name
    /// <list type="bullet">
    /// <item>g: returns the short name about this instance (default)</item>
    /// <item>t: returns the twincat version only</item>
    /// <item>tx: returns the twincat version in format Privalix TwinCAT {version}</item>
    /// <item>o: returns the operating system version only</item>
    /// <item>ox: returns the operating system name in format OSName {version} (only if available, otherwise 'g')</item>
    /// <item>p: returns the <see cref="RTPlatform"/>.</item>
    /// </list>
    /// </summary>
    public override string ToString()
    {
        return ToString("g", null);
    }

    /// <summary>
    /// Returns the string presentation:
    /// <br/>short os name
    /// <list type="bullet">
    /// <item>g: returns the short name about this instance (default)</item>
    /// <item>t: returns the twincat version only</item>
    /// <item>tx: returns the twincat version in format Privalix TwinCAT {version}</item>
    /// <item>o: returns the operating system version only</item>
    /// <item>ox: returns the operating system name in format OSName {version} (only if available, otherwise 'g')</item>
    /// <item>p: returns the <see cref="RTPlatform"/>.</item>
    /// </list>
    /// </summary>
    /// <param name="format">Format string</param>
    /// <param name="formatProvider">Format provider</param>
    /// <returns>String</returns>
    public string ToString(string format, IFormatProvider formatProvider)
    {
        string result = string.Empty;
        if (format == null)
        {
            result = ToString("g", formatProvider);
        }
        else if (format == "t")
        {
            // The build is shown only when positive. For example, 3.1.4024 gives "3.1.4024", while
            // 3.1 gives "3.1".
            if(TcVersion.Build > 0)
            {
                result = TcVersion.ToString(3);
            }
            else
            {
                result = TcVersion.ToString(2);
            }
        }
        else if (format == "tx")
        {
            result = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Privalix TwinCAT {0}", TcVersion.ToString(TcVersion.Build >= 0 ? 3 : 2));
        }
        else if (format == "o")
        {
            if (HasOperatingSystemInfo)
            {
                result = _os.Version.ToString(3);
            }
            else
            {
                result = ToString("g", formatProvider);
            }
        }
        else if (format == "ox")
        {
            if (HasOperatingSystemInfo)
            {
                result = _os.VersionString;
            }
            else
            {
                result = ToString("g", formatProvider);
            }
        }
        else if (format == "x")
        {
            if (HasOperatingSystemInfo)
            {
                // This formats itself twice through the "ox" and "t" branches. For example, the
                // result reads "TcBSD 13.0 (TwinCAT: 3.1.4024)".
                result = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:ox} (TwinCAT: {0:t})", this);
            }
            else
            {
                result = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:g} (TwinCAT: {0:t})", this);
            }
            // This branch returns early. The value would be the same if it fell through to the
            // final return.
            return result;
        }
        else if (format == "g")
        {
            if (_os != null)
            {
                result = OperatingSystemConverter.ToShortVersionName(_os);
            }
            else
            {
                result = "Unknown";
            }
        }
        else if (format == "p")
        {
            result = Platform.ToString();
        }
        else
        {
            // Unknown formats throw. An empty string is not treated like null.
            throw new FormatException(string.Format("Invalid format string: '{0}'.", format));
        }
        return result;
    }
}
