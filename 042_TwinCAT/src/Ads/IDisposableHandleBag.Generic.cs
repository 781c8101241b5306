using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// A set of handles, one per source item, released together when disposed.
    /// </summary>
    public interface IDisposableHandleBag<T> : IDisposableHandleBag
    {
    }
}
