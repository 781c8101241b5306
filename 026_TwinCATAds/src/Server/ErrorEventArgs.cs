/*
 * Carries the exception of an error event; Message returns that exception's message, or an empty
 * string when the event was raised with a null exception.
 */
using System;

namespace TwinCAT.Ads.Server
{
    public class ErrorEventArgs : EventArgs
    {
        private Exception _ex;

        internal ErrorEventArgs(Exception ex)
        {
            this._ex = ex;
        }

        public Exception Exception
        {
            get
            {
                return _ex;
            }
        }

        public string Message
        {
            get
            {
                if (_ex != null)
                {
                    return _ex.Message;
                }
                return string.Empty;
            }
        }
    }
}
