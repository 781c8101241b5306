/*
 * Remote content of a DB store handler, created through CreateStoreHandler with task id 0 and the
 * handler's title. The configuration supplies NetId, Port and the sample time. MaxDelay starts at
 * 50 ms in DC base units and is raised to the sample time when that is larger, e.g. a 100 ms cycle
 * gives a MaxDelay of 100 ms. The creation payload is an empty StoreHandler, so these properties
 * are not part of it.
 */
using System;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Content of target side InputSource_DB
    /// </summary>
    internal class MOC_InputSource_DB : MOC_InputSource<TwinCAT.Measurement.Server.Client.StoreHandler, InputSourceConfig_DB>
    {
        internal MOC_InputSource_DB(InputSourceConfig_DB config)
           : base(config, 0)
        {
            this.Title = $"DBHandler_{this.NetId}({Port})";
        }

        protected override void SetFromConfig(InputSourceConfig_DB config)
        {
            this.NetId = config.NetId;
            this.Port = config.Port;
            this.Sampletime = config.CycleTime;
            if (this.Sampletime > this.MaxDelay)
                this.MaxDelay = this.Sampletime;

        }


        internal string NetId { get; private set; }

        internal UInt16 Port { get; private set; }

        internal long MaxDelay { get; private set; } = TimeHelper.MsToDcBase(50);

        internal UInt32 TransMode { get; private set; } = 3;

        internal long Sampletime { get; private set; }

        private protected override StoreHandler BuildCreationPayload(Environment env)
        {
            return new StoreHandler();
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {

            CreateStoreHandlerIndication _createInd = new CreateStoreHandlerIndication(this.CreationPayload)
            {
                TaskId = 0,
                Name = this.Title,
                ObjectState =  ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateStoreHandler(_createInd);
        }
    }
}
