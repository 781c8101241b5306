/*
 * Event payload pairing a historical stream providing update state with an optional message text.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

public class HistoricalStreamProvidingUpdateEventArgs : EventArgs
{
    public HistoricalStreamProvidingUpdateState State;
    public string Message;

    public HistoricalStreamProvidingUpdateEventArgs(HistoricalStreamProvidingUpdateState state, string message = "")
    {
        State = state;
        // A null message is stored as an empty string, so handlers can read Message without
        // checking for null.
        Message = message ?? string.Empty;
    }
}
