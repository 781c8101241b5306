/*
 * Defines an exception type that adds nothing to Exception; its three constructors pass the
 * message and inner exception to the base.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Client
{
    public class GoBackException : Exception
    {
        public GoBackException() : base()
        {
        }

        public GoBackException(string message) : base(message)
        {
        }

        public GoBackException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
