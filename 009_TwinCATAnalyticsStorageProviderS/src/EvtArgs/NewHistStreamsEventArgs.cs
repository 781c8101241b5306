/*
 * Event payload wrapping a list of historical streams. The list reference is stored as given, so
 * later changes to that list show through.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class NewHistStreamsEventArgs : EventArgs
    {
        public List<HistoricalStream> HistoricalStreams;

        public NewHistStreamsEventArgs( List<HistoricalStream> histStreams )
        {
            HistoricalStreams = histStreams;
        }
    }
}
