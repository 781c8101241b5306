/*
 * Event data for MultipleHistStreamDescReleased holding unnamed (long, Guid) pairs; the list is
 * kept by reference, not copied.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public class MultipleStreamDescReleasedEventArgs : EventArgs
    {
        public List<(long,Guid)> DeletedHistStreams;
        public MultipleStreamDescReleasedEventArgs(List<(long,Guid)> deletedHistStreams)
        {
            DeletedHistStreams = deletedHistStreams;  
        }
    }
}
