/*
 * Four exception types for invalid or missing check settings, each with the three usual Exception
 * constructors and no added state. Ping_Check catches each one separately, logs it with the store
 * identifier and reports its stage as Fatal, mostly with a prefix that names the kind of problem.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Helper
{
    public class EmptySettingsParameterException : Exception
    {
        public EmptySettingsParameterException()
        {
        }

        public EmptySettingsParameterException(string message) : base(message)
        {
        }

        public EmptySettingsParameterException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class MissingSettingsParameterException : Exception
    {
        public MissingSettingsParameterException()
        {
        }

        public MissingSettingsParameterException(string message) : base(message)
        {
        }

        public MissingSettingsParameterException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Ping_Check reports this type's message as Fatal with no prefix.
    /// </summary>
    public class CantParseValueException : Exception
    {
        public CantParseValueException()
        {
        }

        public CantParseValueException(string message) : base(message)
        {
        }

        public CantParseValueException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Ping_Check reports this type with the prefix "Empty parameter found!", as it does the
    /// empty-parameter type.
    /// </summary>
    public class NullOrWhiteSpaceStringException : Exception
    {
        public NullOrWhiteSpaceStringException()
        {
        }

        public NullOrWhiteSpaceStringException(string message) : base(message)
        {
        }

        public NullOrWhiteSpaceStringException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
