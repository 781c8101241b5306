using System;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Asks to start a recording of a rule; the handler sets the key of the started recording
    /// (Guid.Empty when none was started).
    /// </summary>
    class StartRecordEventArgs : EventArgs
    {
        public StartRecordEventArgs(TcIoTAlySPRecordData_Cmd cmd, TcIoTAlySPRecordSourceMetadata sourceMetadata)
        {
            Cmd = cmd;
            SourceMetadata = sourceMetadata;
        }

        public TcIoTAlySPRecordData_Cmd Cmd { get; }

        public TcIoTAlySPRecordSourceMetadata SourceMetadata { get; }

        public Guid RecordDataKey { get; set; } = Guid.Empty;
    }
}
