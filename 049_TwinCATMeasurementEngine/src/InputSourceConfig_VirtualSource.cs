using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of the virtual source input source
    /// </summary>
    public class InputSourceConfig_VirtualSource : InputSourceConfig_Base
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="cycleTime"></param>
        /// <param name="virtualSourceFlags"></param>
        /// <param name="timeSourceOid"></param>
        /// <param name="timeSourceType"></param>
        /// <param name="samplesPerBuffer"></param>
        /// <param name="startTime"></param>
        public InputSourceConfig_VirtualSource(string title, long cycleTime, uint virtualSourceFlags, uint timeSourceOid, uint timeSourceType, uint samplesPerBuffer, long startTime) : base(title, cycleTime)
        {
            this.VirtualSourceFlags = virtualSourceFlags;
            this.TimeSourceOid = timeSourceOid;
            this.TimeSourceType = timeSourceType;
            this.SamplesPerBuffer = samplesPerBuffer;
            this.StartTime = startTime;
        }

        /// <summary>
        /// The virtual source flags
        /// </summary>
        internal uint VirtualSourceFlags { get; private set; }
        /// <summary>
        /// The oid of the time source
        /// </summary>
        internal uint TimeSourceOid { get; private set; }
        /// <summary>
        /// The required time source type - either ADS_SYMBOLUPLOAD_SYSTEMTIME or ADS_SYMBOLUPLOAD_COPLIKATIME
        /// </summary>
        internal uint TimeSourceType { get; private set; }
        /// <summary>
        /// The number of samples per buffer
        /// </summary>
        internal uint SamplesPerBuffer { get; private set; }
        /// <summary>
        /// The start time
        /// </summary>
        internal long StartTime { get; private set; }

        /// <summary>
        /// Compare target equality
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            // Every virtual source field and the cycle time must match; the title is not compared.
            if (config is InputSourceConfig_VirtualSource vSource)
            {
                return (this.VirtualSourceFlags == vSource.VirtualSourceFlags) &&
                        (this.TimeSourceOid == vSource.TimeSourceOid) &&
                        (this.TimeSourceType == vSource.TimeSourceType) &&
                        (this.SamplesPerBuffer == vSource.SamplesPerBuffer) &&
                        (this.StartTime == vSource.StartTime) &&
                        (this.CycleTime == vSource.CycleTime);
            }
            return false;
        }
    }

}
