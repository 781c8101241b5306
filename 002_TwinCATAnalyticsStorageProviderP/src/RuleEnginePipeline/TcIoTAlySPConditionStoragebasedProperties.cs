namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Store configuration for Conditions based on storage volume, defined as user inputs
    /// </summary>
    public class TcIoTAlySPConditionStoragebasedProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// This defines if we are checking if the file gets smaller or bigger
        /// </summary>
        private TcIoTAlySPStorageConditions _Condition;

        /// <summary>
        /// Defaults to the enum's zero value.
        /// </summary>
        public TcIoTAlySPStorageConditions Condition
        {
            get
            {
                return this._Condition;
            }
            set
            {
                if (this._Condition != value)
                {
                    this._Condition = value;
                }
            }
        }

        /// <summary>
        /// which volume the file should have or get over
        /// </summary>
        private TcIoTAlySPVolumeTypes _Volume = TcIoTAlySPVolumeTypes.MB;

        /// <summary>
        /// Unit that TriggerValue is measured in; defaults to MB, so the default condition is 1 MB.
        /// </summary>
        public TcIoTAlySPVolumeTypes Volume
        {
            get
            {
                return this._Volume;
            }
            set
            {
                if (this._Volume != value)
                {
                    this._Volume = value;
                }

            }
        }

        /// <summary>
        /// file gets checked against this number
        /// </summary>
        private int _TriggerValue = 1;
        /// <summary>
        /// Compared in the unit given by Volume.
        /// </summary>
        public int TriggerValue
        {
            get
            {
                return this._TriggerValue;
            }
            set
            {
                if (this._TriggerValue != value)
                {
                    this._TriggerValue = value;
                }
            }
        }
    }
}
