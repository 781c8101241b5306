/*
 * Holds a live input node's cycle time as a long, which starts at 0. The class does not state a
 * unit.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPLiveInputProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        private long _CycleTime;
        public long CycleTime
        {
            get
            {
                return _CycleTime;
            }
            set
            {
                if (this._CycleTime  != value)
                {
                    _CycleTime = value;
                }
            }
        }
    }
}
