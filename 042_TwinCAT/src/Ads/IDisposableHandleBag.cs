using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// A set of handles that are released together when disposed.
    /// </summary>
    public interface IDisposableHandleBag : IDisposable
    {
    }
}
