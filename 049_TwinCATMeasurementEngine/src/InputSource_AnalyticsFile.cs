/*
 * Input source backed by an analytics file. It builds a file-handler content object from its
 * configuration, creates file inputs on request, and passes time-range changes on to that content
 * object.
 */
using System;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_AnalyticsFile : InputSource_Base<InputSourceConfig_AnalyticsFile>, IInputSource_AnalyticsFile
    {
        internal InputSource_AnalyticsFile(Environment env, InputSourceConfig_AnalyticsFile config) : base(env, config)
        {
            if (String.IsNullOrEmpty(Name))
            {
                // With no title, the file path is appended to a fixed prefix so that each file
                // source still gets a distinct name.
                Name = "InputSource_AnalyticsFile_" + Config.FilePath;
            }
        }
        /// <summary>
        /// When there is no file content object, the widest possible range is reported:
        /// long.MinValue to long.MaxValue.
        /// </summary>
        public long Starttime => (MOC as MOC_InputSource_AnalyticsFile)?.StartIndex ?? long.MinValue;

        public long Endtime => (MOC as MOC_InputSource_AnalyticsFile)?.EndIndex ?? long.MaxValue;
        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_AnalyticsFile(Config);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_AnalyticsFile(Env, inputConfig, this);
        }
        /// <summary>
        /// Nothing happens when the content object is not a file handler, and the handler itself
        /// ignores the call while it is in Op.
        /// </summary>
        public void UpdateTimeRange(long startTime, long endTime)
        {
            if (MOC is MOC_InputSource_AnalyticsFile moc)
            {
                moc.UpdateTimeRange(startTime, endTime, Env);
            }
        }
    }
}
