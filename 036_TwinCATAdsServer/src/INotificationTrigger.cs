using System;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// A source of ticks at which the outstanding notifications of a symbolic server are fired.
    /// </summary>
    public interface INotificationTrigger : IObservable<long>
    {
    }
}
