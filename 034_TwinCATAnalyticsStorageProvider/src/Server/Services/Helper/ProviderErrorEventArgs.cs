/*
 * Event data carrying one error message string, set by the constructor, for the providers'
 * ProviderError events.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Helper
{
    public class ProviderErrorEventArgs : EventArgs
    {
        public ProviderErrorEventArgs(string message)
        {
            Message = message;
        }
        public string Message;
    }
}
