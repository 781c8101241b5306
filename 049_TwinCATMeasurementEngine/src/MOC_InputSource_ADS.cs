/*
 * Content object for an ADS notification handler at the runtime. It takes the net id, port and
 * cycle time from the ADS config and derives the maximum delay from the cycle time. It then builds
 * a cyclic notification payload that the runtime client uses to create the handler.
 */
using System;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
namespace TwinCAT.Measurement.Engine
{
    // ADS is the notification base, cyctime defines frame time
    internal class MOC_InputSource_ADS : MOC_InputSource<AdsHandler, InputSourceConfig_ADS>
    {
        /// <summary>
        /// The 50 ms initializer runs first, but SetFromConfig in the base constructor then
        /// replaces it with the value computed from the cycle time.
        /// </summary>
        internal long MaxDelay { get; private set; } = TimeHelper.MsToDcBase(50);
        internal TwinCAT.Ads.AdsTransMode TransMode { get; private set; } = TwinCAT.Ads.AdsTransMode.Cyclic;

        internal MOC_InputSource_ADS(InputSourceConfig_ADS config, uint frameSamples = 0) : base(config, frameSamples)  
        {
            // NetId and Port are already filled here, because the base constructor has run
            // SetFromConfig.
            Title = $"AdsHandler_{NetId}({Port})";
        }
        protected override void SetFromConfig(InputSourceConfig_ADS config)
        {
            NetId = config.NetId;
            Port = config.Port;
            Sampletime = config.CycleTime;
            MaxDelay = CycletimeHelper.CalculateMaxDelay(config.CycleTime);
        }

        internal string NetId { get; private set; }
        internal ushort Port { get; private set; }
        internal long Sampletime { get; private set; }

        private protected override AdsHandler BuildCreationPayload(Environment env)
        {
            // The transmission mode stays Cyclic, since nothing in the class changes TransMode
            // after initialization.
            var notification = new Notification((uint)TransMode, MaxDelay, Sampletime);
            var address = new AdsAmsAddr(NetId, Port);
            return new AdsHandler()
            {
                Address = address,
                Notification = notification,
                Timeout = 1000,
                QueueSize = 80
            };
        }

        /// <summary>
        /// The handler is created under task 0, with the requested initial state converted to the
        /// client's state type.
        /// </summary>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var creationInd = new CreateAdsHandlerIndication(CreationPayload)
            {
                TaskId = 0,
                Name = Title,
                ObjectState = initialState.ToClientState()
            };
            return env.RuntimeClient.CreateAdsHandler(creationInd);
        }
    }
}
