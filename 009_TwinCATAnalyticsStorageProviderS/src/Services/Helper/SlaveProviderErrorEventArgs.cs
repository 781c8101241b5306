/*
 * Error payload naming the provider that failed, with a message and a fatal flag that defaults to
 * false. ProvideMessages raises it under its own name when the connection closes.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

public class SlaveProviderErrorEventArgs : EventArgs
{
    public string ProviderName;
    public bool FatalError;
    public string Message;

    public SlaveProviderErrorEventArgs(string providerName, string message, bool fatalError = false)
    {
        ProviderName = providerName;
        Message = message;
        FatalError = fatalError;
    }
}
