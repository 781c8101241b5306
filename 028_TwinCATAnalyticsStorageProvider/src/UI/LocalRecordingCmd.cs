using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider.UI
{
    /// <summary>
    /// Command to be fullfilled in local recording settings
    /// </summary>
    public class LocalRecordingCmd
    {
        /// <summary>
        /// A command of null makes ToString fall back to the type name.
        /// </summary>
        public LocalRecordingCmd()
        {
            Cmd = null;
            State = Processing.None;
        }
        public LocalRecordingCmd(TcIoTAlySPRecordData_Cmd cmd, Processing state)
        {
            Cmd = cmd;
            State = state;
        }

        public TcIoTAlySPRecordData_Cmd Cmd { get; set; }

        public Processing State { get; set; }

        /// <summary>
        /// Stringifier for displaying set off commands
        /// </summary>
        public override string ToString()
        {
            if(Cmd != null)
            {
                return string.Format("{0}:{1}|{2}", this.Cmd.Alias, this.Cmd.RecordName,this.Cmd.RecorderAlias);
            }

            return base.ToString();
        }
    }
}
