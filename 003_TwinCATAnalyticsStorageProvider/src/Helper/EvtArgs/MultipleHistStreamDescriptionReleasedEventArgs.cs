/*
 * Event data that hands handlers a list of released hist streams, each entry a long, a Guid and a
 * bool.
 */
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Helper.EvtArgs
{
    public class MultipleHistStreamDescriptionReleasedEventArgs : System.EventArgs
    {
        public List<(long, System.Guid, bool)> DeletedHistStreams;

        public MultipleHistStreamDescriptionReleasedEventArgs(List<(long, System.Guid, bool)> deletedHistStreams) :
            base()
        {
            // Keeps the caller's list reference, not a copy, so later changes to that list show
            // here.
            this.DeletedHistStreams = deletedHistStreams;
        }
    }
}
