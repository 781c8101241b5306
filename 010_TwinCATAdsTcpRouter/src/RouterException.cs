/*
 * Supplies the event data for router status changes and a small exception hierarchy rooted at
 * RouterException. All the constructors are internal, so only this assembly raises these
 * exceptions, while callers can still catch them by their type.
 */
using System;

namespace TwinCAT.Ads.TcpRouter
{
    public class RouterStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The status the router has just entered; it is set once in the constructor.
        /// </summary>
        public readonly RouterStatus RouterStatus;
        public RouterStatusChangedEventArgs(RouterStatus status)
        {
            this.RouterStatus = status;
        }
    }

    [Serializable]
    public class RouterException : Exception
    {
        internal RouterException(string message): base (message)
        {
        }
    }

    public class RouterNotInitializedException : RouterException
    {
        internal RouterNotInitializedException() : base("Router not initialized")
        { }
    }

    public class RouterNotStartedException : RouterException
    {
        internal RouterNotStartedException() : base("Router not started!")
        { }
    }

    internal class RouterPipeException : RouterException
    {
        internal RouterPipeException() :base("Cannot send data to internal socket!")
        { }
    }
}
