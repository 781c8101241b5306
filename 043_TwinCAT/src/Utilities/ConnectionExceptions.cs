namespace TwinCAT.Utilities
{
    using System;
    using System.Globalization;
    using System.Security.Permissions;
    using TwinCAT.Ads;
    using TwinCAT.Ads.TypeSystem;
    using TwinCAT.Utilities.DataTypes;
    using TwinCAT.Utilities.Properties;
    using TwinCAT.Core;

    /// <summary>
    ///    Represents the exception for access to a invalid ADS connection.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public class ConnectionException : TcErrorException
    {
        /// <summary>
        /// The target address is stored so handlers can tell which connection failed without
        /// parsing the message text.
        /// </summary>
        public readonly AmsAddress Address;
        /// <summary>
        ///    Constructor
        /// </summary>
        public ConnectionException(AmsAddress address) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionException_Message, address.ToString()))
        {
            Address = address;
        }

        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="inner">Inner Exception.</param>
        public ConnectionException(AmsAddress address, Exception inner) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionException_Message, address.ToString()), inner)
        {
            Address = address;
        }

        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="message">Additional Exception message (default message).</param>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        public ConnectionException(string message, AmsAddress address) : base(message)
        {
            Address = address;
        }

        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="message">Additional Exception message (default message).</param>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="inner">Inner Exception.</param>
        public ConnectionException(string message, AmsAddress address, Exception inner) : base(message, inner)
        {
            Address = address;
        }
    }

    /// <summary>
    ///    Represents the exception for a connection that cannot be established.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public sealed class ConnectionEstablishException : ConnectionException
    {
        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        public ConnectionEstablishException(AmsAddress address) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionEstablishException_Message, address), address)
        {
            return;
        }

        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="inner">Inner Exception.</param>
        public ConnectionEstablishException(AmsAddress address, Exception inner) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionEstablishException_Message, address), address, inner)
        {
            return;
        }
    }

    /// <summary>
    ///    Represents the exception for an offline connection.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public sealed class ConnectionOfflineException : ConnectionException
    {
        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        public ConnectionOfflineException(AmsAddress address) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionOfflineException_Message, address), address)
        {
            return;
        }

        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="inner">Inner Exception.</param>
        public ConnectionOfflineException(AmsAddress address, Exception inner) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionOfflineException_Message, address), address, inner)
        {
            return;
        }
    }


    /// <summary>
    ///    Represents the exception for an offline local system.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public sealed class SystemOfflineException : ConnectionException
    {
        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        public SystemOfflineException() : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.SystemOfflineException_Message, RegisteredRoute.Local.Name), new AmsAddress(AmsNetId.Local, AmsPort.SystemService))
        {
            return;
        }

    }

    /// <summary>
    ///    Represents the exception for a lost connection.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public sealed class ConnectionLostException : ConnectionException
    {
        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        public ConnectionLostException(AmsAddress address) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.ConnectionLostException_Message, address), address)
        {
            return;
        }

    }


    /// <summary>
    ///    Represents the exception for a symbol value that cannot be read.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Serializable]
    public sealed class CannotReadValueException : ConnectionException
    {
        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="instance">Symbol instance</param>
        public CannotReadValueException(AmsAddress address, Symbol instance) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.CannotReadValueException_Message, address.ToString(),instance.InstancePath), address)
        {
            return;
        }


        /// <summary>
        ///    Creates an instance of the this class.
        /// </summary>
        /// <param name="address">AmsAddress, which caused the exception.</param>
        /// <param name="instance">Symbol instance</param>
        /// <param name="innerException">Inner exception of unhandled exception.</param>
        public CannotReadValueException(AmsAddress address, Symbol instance, Exception innerException) : 
            base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.CannotReadValueException_Message, address.ToString(), instance.InstancePath), address, innerException)
        {
            return;
        }

    }
}
