/*
 * Error type for symbol failures; it derives from AdsException and passes its message and inner
 * exception on unchanged.
 */
using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// An error concerning a symbol.
    /// </summary>
    [Serializable]
    public class SymbolException : AdsException
    {
        public SymbolException()
        {
        }

        public SymbolException(string message) : base(message)
        {
        }

        public SymbolException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
