/*
 * Engine settings that extend EnvironmentConfig with two optional message callbacks and an
 * assembly-internal shared Environment reference.
 */
namespace TwinCAT.Measurement.Engine
{
    public class EngineConfig : EnvironmentConfig
    {
        /// <summary>
        /// Message hander
        /// </summary>
        public System.EventHandler<MessageEventArgs>? MessageHandler;

        /// <summary>
        /// Message hander
        /// </summary>
        public System.EventHandler<MessageEventArgs>? LogHandler;

        internal Environment? SharedEnvironment { get; set; }
    }
}
