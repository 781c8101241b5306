/*
 * Sink that owns analytics-file loggers as child members and keeps them in step with its own
 * state. CreateLogger can copy the pool's level and block size into a logger config before
 * creating and adding the logger. Entering Op switches each logger to Op, and leaving Op for
 * SafeOp resets them first. Symbol refresh, server creation and the receive group are handed to
 * the MOC_DataPool content object.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    internal class DataPool : Sink_Base<MOC_DataPool>, IDataPool
    {        
        internal DataPool(Environment env, DataPoolConfig config) : base(env, config) { }

        public IEnumerable<ILogger_AnalyticsFile> Loggers
        {
            get { return this.SubMember.OfType<ILogger_AnalyticsFile>(); }
        }

        public DataPoolConfig Config_DataPool { get { return (DataPoolConfig)Config; } }

        private protected IEnumerable<Input_DataPool> SourceLinks_DataPool { get { return SourceLinks.SubMember.OfType<Input_DataPool>(); } }

        /// <summary>
        /// With adjustConfig, the caller's config object is changed: SamplesPerBuffer becomes
        /// Blocksize squared, so a block size of 64 gives 4096.
        /// </summary>
        public ILogger_AnalyticsFile CreateLogger(LoggerConfig_AnalyticsFile config, bool adjustConfig = true)
        {
            if (adjustConfig)
            {
                config.Level = this.Config_DataPool.Level;
                config.BlockSize = this.Config_DataPool.Blocksize;
                config.SamplesPerBuffer = this.Config_DataPool.Blocksize * this.Config_DataPool.Blocksize;
            }
            Logger_DataPool_AnalyticsFile logger = new Logger_DataPool_AnalyticsFile(Env, config, this);
            this.Add(logger);
            return logger;
        }

        protected override void OnAfterStateChange(StateTransition stateTrans)
        {
            base.OnAfterStateChange(stateTrans);
            if (stateTrans.NewState == ObjectState.Op)
            {
                // Only loggers of the concrete Logger_AnalyticsFile type are switched; other
                // ILogger_AnalyticsFile members are skipped.
                foreach (Logger_AnalyticsFile item in this.Loggers.OfType<Logger_AnalyticsFile>())
                {
                    item.SetOp();
                }
            }
        }

        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            // Loggers are reset before the base handles the transition, and only on Op to SafeOp.
            if (stateTrans.NewState == ObjectState.SafeOp && stateTrans.OldState == ObjectState.Op)
            {
                foreach (Logger_AnalyticsFile item in this.Loggers.OfType<Logger_AnalyticsFile>())
                {
                    item.ResetSafeOp();
                }
            }
            base.OnBeforeStateChange(stateTrans);
        }

        private protected override ISinkMember CreateInput(IDataPointerSource_Internal source, string customSymbolName)
        {
            return new Input_DataPool(source, customSymbolName);
        }

        private protected override void RefreshSymbols(Environment env)
        {
            this.MOC.RefreshSymbols(env, this.Config.Symbols);
        }

        private protected override MOC_DataPool CreateMOC()
        {
            return new MOC_DataPool(this.Config_DataPool);
        }

        internal ReceiveGroup InitDataPoolClient()
        {
            // Returns null when there are no symbols, so callers must handle a missing receive
            // group.
            if (this.Config.Symbols == null || this.Config.Symbols.Count() == 0)
            {
                return null;
            }
            return this.MOC.InitDataPoolClient(this.Env, this.Config.Symbols.ToList());
        }

    }
}
