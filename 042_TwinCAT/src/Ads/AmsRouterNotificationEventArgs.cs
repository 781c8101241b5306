using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The state of the AMS router has changed.
    /// </summary>
    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterNotificationEventArgs(AmsRouterState state)
        {
            State = state;
        }

        public AmsRouterState State { get; }
    }
}
