namespace TwinCAT;

using System;
using TwinCAT.Ads;
using System.ComponentModel;

/// <summary>
/// Specifies the operating system and version
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class OperatingSystem2
{
    /// <summary>
    /// Both fields are fixed at construction. _os is always derived from _rtPlatform, so the two
    /// stay consistent.
    /// </summary>
    RTPlatform _rtPlatform;
    OperatingSystem _os;

    /// <summary>
    /// Gets an empty <see cref="OperatingSystem2"/>
    /// </summary>
    public static OperatingSystem2 Empty
    {
        // A new instance is returned on each call, so callers cannot share or compare Empty by
        // reference.
        get { return new OperatingSystem2(RTPlatform.Unknown, new Version()); }
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="rtosSystem">The TwinCAT operating system platform id</param>
    /// <param name="version">The operating system version</param>
    public OperatingSystem2(RTPlatform rtosSystem, Version version)
    {
        _rtPlatform = rtosSystem;
        // The RTPlatform is translated to a .NET PlatformID for System.OperatingSystem. That type
        // throws on a null version.
        _os = new OperatingSystem(RTPlatformConverter.ToPlatformID(rtosSystem), version);
    }

    /// <summary>
    /// Gets the system .NET operating system value.
    /// </summary>
    public OperatingSystem OperatingSystem
    {
        get { return _os; }
    }

    /// <summary>
    /// Gets the <see cref="RTPlatform"/> enum value.
    /// </summary>
    public RTPlatform Platform
    {
        get { return _rtPlatform; }
    }

    /// <summary>
    /// Gets the version of this operating system.
    /// </summary>
    public System.Version Version
    {
        get { return _os.Version; }
    }

    /// <summary>
    /// Gets the version as string
    /// </summary>
    public string VersionString
    {
        // The result has the form "<platform> <version>". For example, TcBSD with version 13.0
        // gives "TcBSD 13.0".
        get { return $"{_rtPlatform} {Version}"; }
    }

    /// <summary>
    /// See <see cref="Platform"/>
    /// </summary>
    public override string ToString()
    {
        return _rtPlatform.ToString();
    }
}
