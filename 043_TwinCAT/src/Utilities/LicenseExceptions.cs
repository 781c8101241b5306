using System;
using System.Linq;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Exception thrown when the demo version is restricted!
    /// </summary>
    [Serializable]
    public sealed class LicenseDemoRestrictedException : LicenseException
    {
        /// <summary>
        /// Use this constructor to specify the ProductID explicitly.
        /// </summary>
        public LicenseDemoRestrictedException(int productID, string productName)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.LicenseUnregisteredException_Message, productName), productID, productName)
        {
        }

        /// <summary>
        /// Use this constructor to specify the functionID explicitly.
        /// </summary>
        public LicenseDemoRestrictedException(Guid functionID, string productName)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.LicenseUnregisteredException_Message, productName), functionID, productName)
        {
        }

        /// <summary>
        /// Use this constructor to specify the ProductID and Message!
        /// </summary>
        public LicenseDemoRestrictedException(string message, int productID, string productName)
            : base(message, productID, productName)
        {
        }

        /// <summary>
        /// Use this constructor to specify the FunctionID and Message!
        /// </summary>
        public LicenseDemoRestrictedException(string message, Guid functionID, string productName)
            : base(message, functionID, productName)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the specified ProductID is invalid / Product does not exist
    /// </summary>
    [Serializable]
    public sealed class InvalidProductIDException : LicenseException
    {
        /// <summary>
        /// This type carries only a fixed English message and no product id or name, unlike
        /// LicenseDemoRestrictedException.
        /// </summary>
        public InvalidProductIDException()
            : base("Invalid ProductID!")
        {
        }
    }

    /// <summary>
    /// Exception thrown when the function key is invalid
    /// </summary>
    [Serializable]
    public sealed class InvalidFunctionKeyException : LicenseException
    {
        public InvalidFunctionKeyException() : base("Invalid FunctionKey!")
        {
        }

        /// <summary>
        /// The invariant culture is used because the text is a fixed English literal. A null key
        /// gives an empty pair of quotes, because string.Format writes null arguments as empty.
        /// </summary>
        public InvalidFunctionKeyException(string key)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid FunctionKey '{0}'!", key))
        {
        }

    }

    /// <summary>
    /// Exception raised when the LicenseID is invalid!
    /// </summary>
    [Serializable]
    public sealed class InvalidLicenseIdException : LicenseException
    {
        public InvalidLicenseIdException()
            : base("Invalid LicenseID!")
        {
        }

        /// <summary>
        /// The caller's message is passed through unchanged and is not wrapped in the default text.
        /// </summary>
        public InvalidLicenseIdException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// This is exception is thrown when the response from server deviates from the expected size
    /// </summary>
    [Serializable]
    public sealed class InvalidLicenseResponseSize : LicenseException
    {
        /// <summary>
        /// There is no parameter for the expected or actual size, so the message cannot say which
        /// sizes differed.
        /// </summary>
        public InvalidLicenseResponseSize() : base("The response from license server is of invalid size!")
        {
        }
    }

    /// <summary>
    /// This is exception is thrown when the license server could not be contacted
    /// </summary>
    [Serializable]
    public sealed class LicenseServerNotFoundException : LicenseException
    {
        public LicenseServerNotFoundException() : base("License server not found or not reachable!")
        {
        }
    }


    /// <summary>
    /// Thrown when the file cannot be found 
    /// </summary>
    [Serializable]
    public class HelpFileNotFoundException : TwinCAT.Core.ErrorException
    {
        /// <summary>
        /// The file name fills the single placeholder of the localized resource message. This type
        /// is not sealed, unlike the licence exceptions, so it can be derived from.
        /// </summary>
        public HelpFileNotFoundException(string helpFileName)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.HelpFileNotFoundException_Message, helpFileName))
        {
        }

    }
    /// <summary>
    /// Thrown when the help file is not set
    /// </summary>
    [Serializable]
    public class HelpFileNotSet : TwinCAT.Core.ErrorException
    {
        public HelpFileNotSet(string message) : base(message)
        { }

    }

    /// <summary>
    /// The key specified was not found
    /// </summary>
    [Serializable]
    public class RegistryKeyNotFoundException : TwinCAT.Core.ErrorException
    {
        /// <summary>
        /// The key is inserted as given into a localized resource message. A null key formats as
        /// empty text.
        /// </summary>
        public RegistryKeyNotFoundException(string key)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.RegistryKeyNotFoundException_Message, key))
        {
        }
    }

    /// <summary>
    /// The value specifed was not found under the given key
    /// </summary>
    [Serializable]
    public class RegistryValueNotFoundException : TwinCAT.Core.ErrorException
    {
        /// <summary>
        /// Key and value fill placeholders {0} and {1} of the resource message in that order, so
        /// swapping the arguments swaps them in the text.
        /// </summary>
        public RegistryValueNotFoundException(string key, string value)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.RegistryValueNotFoundException_Message, key, value))
        {
        }
    }

    /// <summary>
    /// The specified version is not installed
    /// </summary>
    [Serializable]
    public sealed class VersionNotInstalledException : TwinCAT.Core.TcErrorException
    {
        /// <summary>
        /// version.ToString() is called before base construction, so a null version throws
        /// NullReferenceException instead of this exception. The text is built with the current
        /// culture from a resource string, so it follows the UI language.
        /// </summary>
        public VersionNotInstalledException(System.Version version)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.VersionNotInstalledException_Message, version.ToString()))
        {
        }

        /// <summary>
        /// Same as the single-argument constructor, but it uses the resource
        /// VersionNotInstalledException_Message1, whose format expects the version at {0} and the
        /// program name at {1}.
        /// </summary>
        public VersionNotInstalledException(System.Version version, string programName)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.VersionNotInstalledException_Message1, version.ToString(), programName))
        { }

    }

    /// <summary>
    /// This type has no summary comment and is thrown with a localized message.
    /// </summary>
    [Serializable()]
    public sealed class VersionConversionException : TwinCAT.Core.TcErrorException
    {
        /// <summary>
        /// The argument array is in the order file name, source version, target version,
        /// application name, so the resource format string's placeholders {0} to {3} must follow
        /// that order. Reordering the constructor parameters does not change it. The versions are
        /// formatted through their own ToString.
        /// </summary>
        public VersionConversionException(System.Version sourceVersion, System.Version targetVersion,  string fileName, string applicationName)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.VersionConversionException_Message, 
                new object[] { fileName,  sourceVersion, targetVersion, applicationName})) 
        { }
    }
}
