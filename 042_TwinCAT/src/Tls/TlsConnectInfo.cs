namespace TwinCAT.Tls
{
    using System;
    using System.Buffers.Binary;
    using System.Security;
    using Microsoft.Extensions.Logging;
    using TwinCAT.Ads;

    /// <summary>
    /// Class TlsConnectInfo.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class TlsConnectInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TlsConnectInfo" /> class.
        /// </summary>
        /// <param name="netId">The net identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="flags">The flags.</param>
        internal TlsConnectInfo(AmsNetId netId, string user,
                                SecureString? password,
                                string hostName,
                                TlsConnectInfoFlags flags)
    : this(netId, user, password, hostName, flags, s_Version, new byte[18], TlsError.Ok)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TlsConnectInfo" /> class.
        /// </summary>
        /// <param name="netId">The net identifier.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="flags">The flags.</param>
        internal TlsConnectInfo(AmsNetId netId, string? hostName, TlsConnectInfoFlags flags)
            : this(netId, null, null, hostName, flags, s_Version, new byte[18], TlsError.Ok)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TlsConnectInfo" /> class.
        /// </summary>
        /// <param name="netId">The net identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="version">The version.</param>
        /// <param name="reserved">The reserved.</param>
        /// <param name="error">The error.</param>
        internal TlsConnectInfo(AmsNetId netId,
            string user,
            SecureString? password,
            string hostName,
            TlsConnectInfoFlags flags,
            byte version,
            byte[] reserved,
            TlsError error)
        {
            // The shorter constructors set the version to s_Version, reserved to a new zeroed
            // 18-byte array and error to TlsError.Ok. The constructor taking only a host name
            // leaves user and password null.
            _flags = flags;
            _version = version;
            _error = error;
            _netId = netId;
            // The array is kept and not copied. Reserved exposes a read-only span over these same
            // bytes.
            _reserved = reserved;
            // Can be null through the host-name-only constructor, despite the non-nullable field.
            _hostName = hostName;
            _user = user;
            // The SecureString is held by reference and is never copied or disposed here, so
            // disposing it elsewhere also affects Password.
            _password = password;
        }

        /// <summary>
        /// The version
        /// </summary>
        static byte s_Version = 0x01;
        /// <summary>
        /// The flags
        /// </summary>
        private TlsConnectInfoFlags _flags;
        /// <summary>
        /// The version
        /// </summary>
        private byte _version;
        /// <summary>
        /// The error
        /// </summary>
        private TlsError _error;
        /// <summary>
        /// The net identifier
        /// </summary>
        private AmsNetId _netId;
        /// <summary>
        /// The reserved
        /// </summary>
        private byte[] _reserved;
        /// <summary>
        /// The host name
        /// </summary>
        private string _hostName;
        /// <summary>
        /// The user
        /// </summary>
        private string _user;
        /// <summary>
        /// The password
        /// </summary>
        private SecureString? _password;

        /// <summary>
        /// Gets the flags.
        /// </summary>
        /// <value>The flags.</value>
        public TlsConnectInfoFlags Flags => _flags;

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public byte Version => _version;

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public TlsError Error => _error;

        /// <summary>
        /// Gets the net identifier.
        /// </summary>
        /// <value>The net identifier.</value>
        public AmsNetId NetId => _netId;

        /// <summary>
        /// Gets the reserved.
        /// </summary>
        /// <value>The reserved.</value>
        public ReadOnlySpan<byte> Reserved => _reserved.AsSpan();

        /// <summary>
        /// Gets the name of the host.
        /// </summary>
        /// <value>The name of the host.</value>
        public String HostName => _hostName;

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <value>The user.</value>
        public string User => _user;

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>The password.</value>
        public SecureString? Password => _password;
    }
}
