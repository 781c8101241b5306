using System;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// This action listens to an input variable and provides within the defined interval
    /// the minimum, maximum and average value.
    /// 
    /// </summary>
    public class TcIoTAlySPActionMinMaxAvgProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// Defines the Interval time of the node in which the min,max and avg value should
        /// be provided.
        /// </summary>
        public UInt64 IntervalTime
        {
            // Unit is not fixed here; UInt64 matches the ns values Converter produces.
            get;
            set;
        }
    }
}
