using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Column layout of the plain store.
    /// </summary>
    public enum PlainDBColumnMode
    {
        Single,
        Group,
    }
}
