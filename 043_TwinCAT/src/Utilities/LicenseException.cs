/*
 * Carries a license failure as an error exception, optionally tagged with the license identifier
 * and the product name it concerns. The base class stores the identifier as text, whether it
 * arrives as an integer product number or as a Guid. The sealed subclass for unregistered licenses
 * either formats its message from a resource with the product name or takes a message from the
 * caller.
 */
namespace TwinCAT.Utilities
{
    using System;
    using System.Globalization;
    using System.Security.Permissions;
    using TwinCAT.Utilities.Properties;
    using TwinCAT.Core;


    /// <summary>
    ///    Represents a license exception.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public class LicenseException : ErrorException
    {
        /// <summary>
        /// Text form of the license identifier: either an invariant-culture integer or a Guid
        /// string. The two message-only constructors leave this field and ProductName null, so
        /// readers must allow for null.
        /// </summary>
        public readonly string FunctionID;
        public readonly string ProductName;

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText): base(errText)
        { }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText, Exception innerException) : base(errText, innerException)
        { }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText, int productID, string productName) : base(errText) 
        {
            // Invariant culture keeps the number's text independent of the current thread culture,
            // so product 42 is always stored as "42".
            FunctionID = productID.ToString(CultureInfo.InvariantCulture);
            ProductName = productName;
        }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText, Guid licenseID, string productName) : base(errText) 
        {
            // Guid.ToString() uses the default hyphenated 32-hex-digit format. FunctionID can
            // therefore hold either a plain number or a Guid string, and callers cannot tell which
            // from its type.
            FunctionID = licenseID.ToString();
            ProductName = productName;
        }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText, int productID, string productName, Exception innerException) : base(errText, innerException)
        {
            // Same conversion as the integer constructor above; the inner exception is only passed
            // on to the base class.
            FunctionID = productID.ToString(CultureInfo.InvariantCulture);
            ProductName = productName;
        }
        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseException(string errText, Guid licenseID, string productName, Exception innerException)
            :base(errText, innerException)
        {
            // Same as the Guid constructor above, with the inner exception kept through the base
            // class.
            FunctionID = licenseID.ToString();
            ProductName = productName;
        }
    }

    /// <summary>
    ///    Represents a license exception for an unlicensed system
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class LicenseUnregisteredException : LicenseException
    {
        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseUnregisteredException(int productId, string productName): 
            base(String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.LicenseUnregisteredException_Message, productName), productId, productName)
        { }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseUnregisteredException(Guid licenseId, string productName): 
            base(String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.LicenseUnregisteredException_Message, productName), licenseId, productName)
        { }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseUnregisteredException(string message, int productId, string productName): 
            base(message, productId, productName)
        { }

        /// <summary>
        ///    Constructor
        /// </summary>
        public LicenseUnregisteredException(string message, Guid licenseId, string productName): 
            base(message, licenseId, productName)
        { }

    }
}
