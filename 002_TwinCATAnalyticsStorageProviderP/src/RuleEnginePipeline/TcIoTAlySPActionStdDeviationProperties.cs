using System;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Properties for the Action block, which calculates the std deviation
    /// </summary>
    public class TcIoTAlySPActionStdDeviationProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// If set true, the std deviation will be calculated with bessel corrected
        /// mean value.
        /// </summary>
        public bool UseBesselCorrectation
        {
            get
            {
                return _UseBesselCorrectation;
            }
            set
            {
                if (this._UseBesselCorrectation != value)
                {
                    _UseBesselCorrectation = value;
                }
            }
        }
        
        /// <summary>
        /// Defines how the window behaves, whether in a continuous or a separated fashion.
        /// </summary>
        public TcIoTAlySPWindowMode SelectedWindowMode
        {
            get
            {
                return _SelectedWindowMode;
            }
            set
            {
                if (this._SelectedWindowMode != value)
                {
                    _SelectedWindowMode = value;
                }
            }
        }

        /// <summary>
        /// Defines the size of the window to collect values for the std deviation.
        /// </summary>
        public int WindowSize
        {
            get
            {
                return _WindowSize;
            }
            set
            {
                if (this._WindowSize != value)
                {
                    _WindowSize = value;
                }
            }
        }

        /// <summary>
        /// Defaults: Bessel correction on, continuous window, 100 values.
        /// </summary>
        private bool _UseBesselCorrectation = true;

        private TcIoTAlySPWindowMode _SelectedWindowMode = TcIoTAlySPWindowMode.Continuous;

        private int _WindowSize = 100;
    }
}
