/*
 * Holds the connection, communicator and image geometry of a camera input source; unlike the ADS
 * config, every value stays settable after construction.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class InputSourceConfig_Camera : InputSourceConfig_Base
    {
        public string NetId { get; set; }
        public ushort Port { get; set; }
        public uint CommunicatorOid { get; set; }
        /// <summary>
        /// size of the image in bytes
        /// </summary>
        public uint ImageSize { get; set; }
        public uint ImageWidth { get; set; }
        public uint ImageHeight { get; set; }
        public string CommunicatorName { get; set; }

        public InputSourceConfig_Camera(string title, long cycleTime) : base(title, cycleTime)
        {
        }

        /// <summary>
        /// A non-camera config is never equal; image size, width, height and CommunicatorName are
        /// ignored, so configs for one communicator match even with different images.
        /// </summary>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            if (config is not InputSourceConfig_Camera other)
            {
                return false;
            }
            return NetId == other.NetId && Port == other.Port && CommunicatorOid == other.CommunicatorOid;
        }
    }
}
