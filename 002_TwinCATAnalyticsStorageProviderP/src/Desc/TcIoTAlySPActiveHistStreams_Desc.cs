/*
 * Carries the list of active historical streams as a JSON payload. A new instance or one built
 * from bytes starts with an empty list before Init runs. Disposing it disposes each stream, then
 * drops the list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPActiveHistStreams_Desc : JsonPayload
    {

        #region Constructor

        public TcIoTAlySPActiveHistStreams_Desc(bool encrypted = false)
            :
                base(encrypted)
        {
            ActiveHistStreams = new List<HistoricalStream>();
        }

        public TcIoTAlySPActiveHistStreams_Desc(byte[] data, bool encrypted = false)
            :
                this(encrypted)
        {
            Init(data);
        }
        #endregion

        #region Properties

        [JsonProperty(PropertyName = "activeHistStreams ")]
        public List<HistoricalStream> ActiveHistStreams
        {
            get;
            set;
        }

        #endregion

        #region Methods

        protected override void OnDispose()
        {
            if (ActiveHistStreams != null)
            {
                // The payload owns the streams, so each one is disposed before the list is
                // cleared.
                foreach (var item in ActiveHistStreams)
                {
                    item.Dispose();
                }
                ActiveHistStreams.Clear();
                ActiveHistStreams = null;
            }
        }

        #endregion
    }
}
