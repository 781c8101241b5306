/*
 * Treats two GetHistoricalDataProcess instances as equal when their stream Guids match, whatever
 * their Status.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.Process
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    public class HistDataProcessGuidComparer : IEqualityComparer<GetHistoricalDataProcess>
    {

        public bool Equals(GetHistoricalDataProcess x, GetHistoricalDataProcess y)
        {
            return x.GlobalHistoricalStreamGuid == y.GlobalHistoricalStreamGuid;
        }

        public int GetHashCode([DisallowNull] GetHistoricalDataProcess obj)
        {
            return obj.GlobalHistoricalStreamGuid.GetHashCode();
        }
    }


}
