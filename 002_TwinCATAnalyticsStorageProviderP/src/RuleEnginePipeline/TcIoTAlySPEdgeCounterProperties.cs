/*
 * Stores an edge counter's comparison operator, which defaults to "==", and its threshold. Both
 * are held as strings and are not parsed or checked here.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPEdgeCounterProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        public string OperatorEdge
        {
            get
            {
                return _OperatorEdge;
            }
            set
            {
                if (this._OperatorEdge != value)
                {
                    _OperatorEdge = value;
                }
            }
        }
        
        public string ThresholdEdge
        {
            get
            {
                return _ThresholdEdge;
            }
            set
            {
                if (this._ThresholdEdge != value)
                {
                    _ThresholdEdge = value;
                }
            }
        }

        private string _OperatorEdge = "==";

        /// <summary>
        /// The threshold stays null until it is set, so readers must handle a missing value.
        /// </summary>
        private string _ThresholdEdge;
    }
}
