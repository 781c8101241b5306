using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper
{
    /// <summary>
    /// Represents a temporary historical data stream.
    /// </summary>
    public class HistStreamTemp
    {
        /// <summary>
        /// Represents the description for a temporary historical data stream. <br/>
        /// 
        /// This object is used to provide information about the data stream, such as its name, unit, datatype, arraysize and frequency. <br/>
        /// 
        /// The description is an instance of the <see cref="TcIoTAlySPHistoricalStream_Desc"/> class, which is a class that provides information about a historical data stream.
        /// </summary>
        public TcIoTAlySPHistoricalStream_Desc Description;

        /// <summary>
        /// Specifies whether the object should be deleted.
        /// </summary>
        public bool ToBeDeleted;

        /// <summary>
        /// Initializes a new instance of the HistStreamTemp class. <br/>
        /// 
        /// This constructor creates a new instance of the HistStreamTemp class with default values.<br/>
        /// 
        /// The constructor sets the `ToBeDeleted` field to false and the `Description` field to null. <br/>
        /// 
        /// The actual description will be added as soon the description event is received.
        /// </summary>
        public HistStreamTemp()
        {
            // Description stays null until a description arrives, so callers must check it for
            // null.
            ToBeDeleted = false;
            Description = null;
        }

        /// <summary>
        /// Represents a temporary historical data stream.<br/>
        /// 
        /// Initializes a new instance of the HistStreamTemp class. <br/>
        /// 
        /// This constructor initializes a new instance of the HistStreamTemp class with a given TcIoTAlySPHistoricalStream_Desc object. <br/>
        /// 
        /// The TcIoTAlySPHistoricalStream_Desc object contains information about the historical data stream. <br/>
        /// 
        /// It sets the ToBeDeleted field to false, indicating that the historical data stream is not marked for deletion.
        /// </summary>
        /// <param name="desc">The TcIoTAlySPHistoricalStream_Desc object containing information about the historical data stream.</param>
        public HistStreamTemp(TcIoTAlySPHistoricalStream_Desc desc) : this()
        {
            Description = desc;
        }


        /// <summary>
        /// Dispose of the description object.
        /// </summary>
        internal void Dispose()
        {
            if (Description != null)
            {
                Description.Dispose();
                Description = null;
            }
        }
    }
}
