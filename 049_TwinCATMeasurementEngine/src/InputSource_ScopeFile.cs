using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Scope file input source; its time range is exposed through the measurement object content,
    /// so it can be read and updated as a historical source.
    /// </summary>
    internal class InputSource_ScopeFile: InputSource_Base<InputSourceConfig_ScopeFile>, IInputSource_ScopeFile, IHistoricalInputSource
    {
        internal InputSource_ScopeFile(Environment env, InputSourceConfig_ScopeFile config) : base(env, config)
        {
            // A name set by the base constructor is kept; only an empty or null name is replaced
            // by one built from the file path.
            if (string.IsNullOrEmpty(this.Name))
            {
                this.Name = "InputSource_ScopeFile_" + this.Config.FilePath;
            }
        }
        /// <summary>
        /// The configured start time of the measurement
        /// </summary>
        public long Starttime => (this.MOC as MOC_InputSource_ScopeFile)?.StartIndex ?? long.MinValue;
        /// <summary>
        /// The configured end time of the measurement
        /// </summary>
        public long Endtime => (this.MOC as MOC_InputSource_ScopeFile)?.EndIndex ?? long.MaxValue;

        /// <summary>
        /// Create MOC
        /// </summary>
        /// <returns></returns>
        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_ScopeFile(this.Config);
        }

        /// <summary>
        /// Create the input
        /// </summary>
        /// <param name="inputConfig"></param>
        /// <returns></returns>
        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_ScopeFile(this.Env, inputConfig, this);
        }

        /// <summary>
        /// Update the time range of the scope file input source
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public void UpdateTimeRange(long startTime, long endTime)
        {
            // Without a scope file content object there is nothing to update, and the call is
            // silently ignored.
            if (this.MOC is MOC_InputSource_ScopeFile moc)
            {
                moc.UpdateTimeRange(startTime, endTime, this.Env);
            }
        }

    }
}
