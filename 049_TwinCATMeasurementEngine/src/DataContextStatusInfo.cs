/*
 * Immutable pairing of a data context with a status read from it; only engine code can construct
 * it.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{

    public readonly struct DataContextStatusInfo
    {
        internal DataContextStatusInfo(IDataContext context, DataContextStatus status)
        {
            Context = context;
            Status = status;
        }

        public IDataContext Context { get; }

        public DataContextStatus Status { get; }
    }

}
