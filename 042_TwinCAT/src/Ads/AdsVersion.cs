using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TwinCAT.Ads;

/// <summary>
/// Version number type as used in ADS requests
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public class AdsVersion
{
    /// <summary>
    /// Major version number
    /// </summary>
    [FieldOffset(0)]
    [MarshalAs(UnmanagedType.U1)]
    private byte _version;

    /// <summary>
    /// Minor version number
    /// </summary>
    [FieldOffset(1)]
    [MarshalAs(UnmanagedType.U1)]
    private byte _revision;

    /// <summary>
    /// Patch number
    /// </summary>
    [FieldOffset(2)]
    [MarshalAs(UnmanagedType.U2)]
    private ushort _build;

    /// <summary>
    /// Empty version
    /// </summary>
    private static AdsVersion s_Empty;


    /// <summary>
    /// Initializes a new instance of the <see cref="AdsVersion" /> class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public AdsVersion()
    {
    }

    /// <summary>
    /// Converts a version number to an ADS version number.
    /// </summary>
    /// <param name="version">Version Numnber.</param>
    /// <param name="revision">Revison Numnber.</param>
    /// <param name="build">Build Numnber.</param>
    /// <exception cref="ArgumentException">
    /// <para>Invalid version number.</para>
    /// <para>-or-</para>
    /// <para>Invalid revision number.</para>
    /// <para>-or-</para>
    /// <para>Invalid build number.</para>
    /// </exception>
    public AdsVersion(int version, int revision, int build)
    {
        // These checks guard the narrowing casts below. Without them, 256 would silently be stored
        // as version 0 and 65536 as build 0.
        if ((version < 0) || (version > 255))
        {
            throw new ArgumentOutOfRangeException(nameof(version), $"Version '{version}' is out of range. The AdsVersion class only supports 'version' numbers from 0 .. 255!");
        }

        if ((revision < 0) || (revision > 255))
        {
            throw new ArgumentOutOfRangeException(nameof(revision), $"Revision '{revision}' is out of range. The AdsVersion class only supports 'revision' numbers from 0 .. 255!");
        }

        if ((build < 0) || (build > 65535))
        {
            throw new ArgumentOutOfRangeException(nameof(build), $"Build '{build}' is out of range. The AdsVersion class only supports 65535' numbers from 0 .. 255!");
        }

        _version = (byte)version;
        _revision = (byte)revision;
        _build = (ushort)build;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AdsVersion" /> class.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <exception cref="ArgumentNullException">bytes</exception>
    /// <exception cref="ArgumentOutOfRangeException">bytes</exception>
    public AdsVersion(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        // Exactly 4 bytes, matching the explicit layout: version at offset 0, revision at 1, and
        // the 2-byte build at 2.
        if (bytes.Length != 4)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes));
        }

        _version = bytes[0];
        _revision = bytes[1];
        // BitConverter uses the platform byte order. On a little-endian host, bytes 2..3 = 0x10,
        // 0x00 give build 16.
        _build = BitConverter.ToUInt16(bytes, 2);
    }

    /// <summary>
    /// Version number
    /// </summary>
    /// <value>The version.</value>
    public byte Version
    {
        get => _version;
        set => _version = value;
    }

    /// <summary>
    /// Revision number
    /// </summary>
    /// <value>The revision.</value>
    public byte Revision
    {
        get => _revision;
        set => _revision = value;
    }

    /// <summary>
    /// Build number
    /// </summary>
    /// <value>The build.</value>
    public short Build
    {
        // Stored unsigned but exposed as short, so a build of 40000 reads back as -25536. The
        // setter reverses the cast, so all 16 bits round-trip.
        get => (short)_build;
        set => _build = (ushort)value;
    }

    /// <summary>
    /// Gets the <see cref="AdsVersion" /> representing an empty version (0.0.0).
    /// </summary>
    /// <value>The empty.</value>
    public static AdsVersion Empty
    {
        get
        {
            // Created on first access and then shared. The instance has public setters, so changes
            // to it are seen by every caller of Empty.
            if (s_Empty == null)
            {
                s_Empty = new AdsVersion(0, 0, 0);
            }

            return s_Empty;
        }
    }

    /// <summary>
    /// Determines whether [is empty].
    /// </summary>
    /// <returns><c>true</c> if [is empty]; otherwise, <c>false</c>.</returns>
    public bool IsEmpty => (_version == 0) && (_revision == 0) && (_build == 0);

    /// <summary>
    /// Converts to standard.
    /// </summary>
    /// <returns>Version.</returns>
    public System.Version ConvertToStandard() => AdsVersionConverter.Convert(this);

    /// <summary>
    /// Converts the supplied .NET version object in an <see cref="AdsVersion" />.
    /// </summary>
    /// <param name="version">Version that will be converted.</param>
    /// <returns>AdsVersion.</returns>
    public static AdsVersion Create(System.Version version) => AdsVersionConverter.Convert(version);

    /// <summary>
    /// Creates the version.
    /// </summary>
    /// <param name="major">The major.</param>
    /// <param name="minor">The minor.</param>
    /// <param name="build">The build.</param>
    /// <returns>Version.</returns>
    public static AdsVersion Create(int major, int minor, int build) => Create(new System.Version(major, minor, build));

    /// <summary>
    /// Creates the version.
    /// </summary>
    /// <param name="major">The major.</param>
    /// <param name="minor">The minor.</param>
    /// <returns>Version.</returns>
    public static AdsVersion Create(int major, int minor) => Create(new System.Version(major, minor));
}
