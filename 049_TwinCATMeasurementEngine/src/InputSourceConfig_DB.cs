/*
 * Creation settings for a DB input source: title and cycle time go to the base, plus a network id
 * and a port. This override treats two configurations as the same target only when both are this
 * type with equal NetId and Port, without comparing title or cycle time here.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of InputHandler_DB for creation
    /// </summary>
    public class InputSourceConfig_DB : InputSourceConfig_Base
    {
        public InputSourceConfig_DB(string title, long cycleTime, String netId, UInt16 port)
            : base(title, cycleTime)
        {
            NetId = netId;
            Port = port;
        }

        public String NetId { get; private set; }

        public UInt16 Port { get; private set; }

        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            return (config is InputSourceConfig_DB _config) && (this.NetId == _config.NetId) && (this.Port == _config.Port);
        }
    }
}
