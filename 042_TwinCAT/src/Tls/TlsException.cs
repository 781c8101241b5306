/*
 * Defines an exception that carries a TlsError code next to its message, so callers can branch on
 * the code instead of parsing text.
 */
namespace TwinCAT.Tls
{
    using System.Buffers;
    using System.Net.Sockets;
    using TwinCAT.Ads;
    using System;
    using System.Net.Security;
    using Microsoft.Extensions.Logging;
    using System.Security;
    using System.Runtime.CompilerServices;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// Exception for Tls related Operations
    /// </summary>
    [Serializable()]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class TlsException : Exception
    {
        private TlsError _error;

        public TlsError Error => _error;

        /// <summary>
        /// The message goes to the base Exception, and the code is kept for the read-only Error
        /// property.
        /// </summary>
        public TlsException(String message, TlsError error) : base(message)
        {
            _error = error;
        }

    }
}
