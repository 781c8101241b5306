/*
 * Pairs an autostart id with the record-data command it starts, as a JSON payload. The default
 * constructor creates a fresh command, while the other constructor adopts the one it is given.
 * Either way the payload owns the command and disposes it in OnDispose. IsEqual compares the id
 * and then the command.
 */
using Newtonsoft.Json;
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    /// <summary>
    /// Class that holds all information about an autostart recording command
    /// </summary>
    public class TcIoTAlySPAutoStartRecording_Desc :
            JsonPayload
    {
        #region Constructor

        public TcIoTAlySPAutoStartRecording_Desc(bool encrypted = false)
           :
                base(encrypted)
        {
            AutoStartGuid = Guid.Empty;
            // The default command is never null, so IsEqual can run on an instance that was built
            // by default and then filled by Init.
            Cmd = new TcIoTAlySPRecordData_Cmd();
        }

        public TcIoTAlySPAutoStartRecording_Desc(Guid commandGuid, TcIoTAlySPRecordData_Cmd cmd, bool encrypted = false)
            :
                base(encrypted)
        {
            AutoStartGuid = commandGuid;
            Cmd = cmd;
        }

        public TcIoTAlySPAutoStartRecording_Desc(byte[] data, bool encrypted = false)
            :
                this(encrypted)
        {
            Init(data);
        }
        #endregion

        #region Properties
        public Guid AutoStartGuid
        {
           get;
           set;
        }
        public TcIoTAlySPRecordData_Cmd Cmd
        {
            get;
            set;
        }
        #endregion

        #region Methods

        protected override void OnDispose()
        {
            if(Cmd != null)
            {
                // A command passed into the constructor is also disposed here, so the caller must
                // not keep using it afterwards.
                Cmd.Dispose();
                Cmd = null;
            }
        }

        public bool IsEqual(TcIoTAlySPAutoStartRecording_Desc desc)
        {
            // Both desc and desc.Cmd must be non-null, otherwise this throws a
            // NullReferenceException. A null Cmd on this instance is allowed, because it is only
            // passed as the argument to Equals.
            return (desc.AutoStartGuid == AutoStartGuid && desc.Cmd.Equals(Cmd));
        }

        #endregion
    }
}
