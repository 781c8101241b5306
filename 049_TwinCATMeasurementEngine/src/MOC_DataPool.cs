/*
 * Server-side content of a data pool. BuildCreationPayload turns the config into a payload with
 * symbols, level, block size and flags. Instanciate sends it as a create request carrying task,
 * name, initial state and dependency. Once the object exists, InitDataPoolClient reads its ADS
 * port, opens a client group and queries frame data. RefreshSymbols replaces the config's symbols
 * and pushes an update, and SetOp writes a sort order before the base switches state.
 */
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_DataPool : MeasurementObjectContent<TwinCAT.Measurement.Server.Client.DataPool>
    {
        internal MOC_DataPool(DataPoolConfig config) : base(0u)
        {
            this.Config = config;
            this.Title = config.Title;
        }

        internal DataPoolConfig Config { get; }
        internal DataPoolClient DataPoolClient { get; private set; }

        private protected override TwinCAT.Measurement.Server.Client.DataPool BuildCreationPayload(Environment env)
        {
            TwinCAT.Measurement.Server.Client.DataPool payload = new TwinCAT.Measurement.Server.Client.DataPool();

            IEnumerable<Symbol> st = this.Config.Symbols;
            // Null symbols become an empty set; each symbol carries size, address and access-right
            // features.
            payload.Symbols = TwinCAT.Measurement.Server.Client.Helper.SymbolHelper.CreateFeatureSymbols(st ?? Enumerable.Empty<Symbol>(), FeaturesFlags.Size | FeaturesFlags.Addresses | FeaturesFlags.AccessRights);
            payload.Level = this.Config.Level;
            payload.BlockSize = this.Config.Blocksize;
            payload.Flags = this.Config.Flags;
            return payload;
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            CreateDataPoolIndication createIndication = new CreateDataPoolIndication(this.CreationPayload);
            createIndication.TaskId = this.Config.TaskId;
            createIndication.Name = this.Title;
            createIndication.ObjectState = ObjectStateConverter.ToClientState(initialState);
            CreateDataPoolIndication request = createIndication;
            // The server object is declared dependent on the config's dependency object.
            request.SetDependsOn(new[] { this.Config.DependencyObject });
            return env.RuntimeClient.CreateDataPool(request);
        }

        internal ReceiveGroup InitDataPoolClient(Environment env, List<Symbol> symbols, SerializerType serializationFormat = SerializerType.MessagePack)
        {
            // This needs the object to already exist on the server, because the port is looked up
            // by this.Id.
            ushort port = env.RuntimeClient.ReadObjectAdsPort(this.Id);
            this.DataPoolClient = new DataPoolClient(AmsNetId.Local, port, serializationFormat);
            ReceiveGroup rg = this.DataPoolClient.OpenSendGroup();
            FeatureDataQuery getData = new FeatureDataQuery();
            getData.StepSize = 1L;
            getData.Flags = 48u;
            getData.FirstIndex = 0L;
            // The query requests indexes 0 to SamplesPerFrame-1 in steps of 1: for 100 samples per
            // frame that is 0 to 99.
            getData.LastIndex = this.Config.SamplesPerFrame - 1;
            getData.SamplesPerFrame = Config.SamplesPerFrame;
            // The same symbol list is sent twice, once with size features for the data and once
            // with the frame-active flag for frames.
            getData.DataSymbols = TwinCAT.Measurement.Server.Client.Helper.SymbolHelper.CreateFeatureSymbols(symbols, FeaturesFlags.Size);
            getData.FrameSymbols = TwinCAT.Measurement.Server.Client.Helper.SymbolHelper.CreateFeatureSymbols(symbols, FeaturesFlags.FrameActiveFlag);
            FeatureDataQuery req = getData;
            rg.Query(req);
            return rg;
        }

        internal void RefreshSymbols(Environment env, List<Symbol> symbols)
        {
            // Config is the object the DataPool handed over, so the pool sees the new symbols
            // before UpdateConfig pushes them.
            this.Config.Symbols = symbols;
            this.UpdateConfig(env);
        }

        internal override void SetOp(Environment env)
        {
            // The sort order is written before the base switches the object to Op.
            env.RuntimeClient.WriteObjectSortOrder(this.Id, 65534U);
            base.SetOp(env);
        }
    }
}
