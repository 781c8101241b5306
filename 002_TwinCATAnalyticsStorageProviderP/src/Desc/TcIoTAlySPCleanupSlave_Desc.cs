/*
 * Describes a cleanup slave: the generic slave description specialised with CleanupSlaveInfo. Each
 * constructor only forwards to the base class or to the default constructor. The byte-array
 * constructor then hands the data to Init.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPCleanupSlave_Desc : AlySPSlave_Desc<CleanupSlaveInfo>
    {
        #region Constructor

        public TcIoTAlySPCleanupSlave_Desc(bool encrypted = false)
            :
            base(encrypted)
        {
        }

        public TcIoTAlySPCleanupSlave_Desc(byte[] data, bool encrypted = false)
            :
               this(encrypted)
        {
            // Init runs after the base defaults are in place.
            Init(data);
        }

        public TcIoTAlySPCleanupSlave_Desc(DateTime timeStamp, bool online, string name, CleanupSlaveInfo info, Dictionary<string, string> additionalInformation = null, bool encrypted = false)
            :
                base(timeStamp, online, name, info, additionalInformation, encrypted)
        {
        }
        #endregion

    }
}
