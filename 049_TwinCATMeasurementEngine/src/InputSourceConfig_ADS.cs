/*
 * Holds an ADS input source's NetId and Port beside the base title and cycle time, and treats two
 * configs as one target when both values match.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class InputSourceConfig_ADS : InputSourceConfig_Base
    {
        public InputSourceConfig_ADS(string title, long cycleTime,
            string netId, ushort port) : base(title, cycleTime)
        {
            NetId = netId;
            Port = port;
        }

        public string NetId { get; private set; }
        public ushort Port { get; private set; }

        /// <summary>
        /// Title and cycle time play no part here.
        /// </summary>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            return config is InputSourceConfig_ADS other &&
                NetId == other.NetId &&
                Port == other.Port;
        }
    }
}
