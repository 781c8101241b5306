using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Asks for storages by guid: the handler fills in each storage's description (null when the
    /// storage is unknown), or starts them.
    /// </summary>
    class StoragesEventArgs : EventArgs
    {
        public Dictionary<Guid, AlySPStorageSlave_Desc> StorageRequests { get; } = new Dictionary<Guid, AlySPStorageSlave_Desc>();
    }
}
