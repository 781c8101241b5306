/*
 * Describes a storage slave as an AlySPSlave_Desc whose info is a StorageSlaveInfo. Every
 * constructor passes the encryption flag on to the base.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    /// <summary>
    /// Slave description of a storage slave: AlySPSlave_Desc carrying StorageSlaveInfo.
    /// </summary>
    public class AlySPStorageSlave_Desc : AlySPSlave_Desc<StorageSlaveInfo>
    {
        public AlySPStorageSlave_Desc(bool encrypted = false) : base(encrypted)
        {
        }

        /// <summary>
        /// Builds an empty description with the same flag, then fills it from the serialized data
        /// through the base's Init.
        /// </summary>
        public AlySPStorageSlave_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        public AlySPStorageSlave_Desc(DateTime timeStamp, bool online, string name, StorageSlaveInfo info, Dictionary<string, string> additionalInformation = null, bool encrypted = false)
            : base(timeStamp, online, name, info, additionalInformation, encrypted)
        {
        }
    }
}
