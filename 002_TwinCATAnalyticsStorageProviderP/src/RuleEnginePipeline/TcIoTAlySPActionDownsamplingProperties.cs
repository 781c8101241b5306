/*
 * Stores the downsampling factor of a rule node, which starts at 2. The setter only assigns the
 * value and does not validate it.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPActionDownsamplingProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        public int DownsamplingFactor
        {
            get
            {
                return _DownsamplingFactor;
            }
            set
            {
                if (this._DownsamplingFactor != value)
                {
                    _DownsamplingFactor = value;
                }
            }
        }

        /// <summary>
        /// By default a downsampling node starts with a factor of 2.
        /// </summary>
        private int _DownsamplingFactor = 2;
    }
}
