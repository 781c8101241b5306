/*
 * Holds the server-side state of one pipeline: it turns a PipelineConfig into the creation payload
 * and create request, and manages the PipelineClient that talks to the created object. The client
 * exists only from SafeOp on. It is built after Init or SetSafeOp from the object's ADS port, and
 * disposed on SetPreOp or RemoveObject. Calls that use it, such as RegisterAllTypes, therefore
 * need the object in SafeOp or higher.
 */
using System;
using System.Linq;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_Pipeline : MeasurementObjectContent<Server.Client.Pipeline>
    {
        internal MOC_Pipeline(PipelineConfig config) : base(0)
        {
            this.Port = 0;
            this.Config = config;
            this.CycleTime = config.CycleTime;
            // Caps the context count at 256: a config of 300 yields 256, while 32 stays 32.
            this.MaxContexts = Math.Min(config.MaxContexts, 256u);
            this.StartInBreakmode = config.StartInBreakmode;
        }

        #region Properties

        internal PipelineConfig Config { get; private set; }

        internal long CycleTime { get; private set; }

        internal uint MaxContexts { get; private set; }

        internal bool StartInBreakmode { get; set; }

        private Server.Client.PipelineClient _PipelineClient;
        internal Server.Client.PipelineClient PipelineClient 
        { 
            get => _PipelineClient;
            private set 
            {
                // Assigning a different client, or null, disposes the previous one, so a replaced
                // client is not left open.
                if (_PipelineClient != value)
                {
                    _PipelineClient?.Dispose();
                    _PipelineClient = value;
                }
            }
        }

        /// <summary>
        /// Stays 0 until the ADS port is read in Init or SetSafeOp.
        /// </summary>
        internal ushort Port { get; private set; }

        #endregion

        #region Override

        private protected override Server.Client.Pipeline BuildCreationPayload(Environment env)
        {
            // Flag bits are 0x01 for a client trigger and 0x04 for starting in break mode; with
            // both set the value is 0x05.
            uint flags = 0;
            if (Config.ClientTrigger)
                flags |= 0x01;

            if (StartInBreakmode)
                flags |= 0x04;

            Server.Client.Pipeline pipeline = new Server.Client.Pipeline()
            {
                Flags = flags,
                CycleTime = this.CycleTime,
                Type = Config.Type,
                Delay = 0,
                Oversampling = Config.Oversampling,
                TaskPrio = Config.TaskPrio,
                MaxContexts = MaxContexts,
                QueueSize = 80,
                ExecutionCount = Config.ExecutionCount,
            };

            pipeline.Properties.Add(new Server.Client.Property("IdleMaxDelay", "10"));

            return pipeline;
        }

        internal override void SetSafeOp(Environment env)
        {
            if (State == ObjectState.SafeOp) return;

            var oldState = State;
            base.SetSafeOp(env);

            // Coming down from Op, the object keeps its existing client and port; from any other
            // state they are read and created here.
            if (oldState != ObjectState.Op)
            {
                Port = env.RuntimeClient.ReadObjectAdsPort(Id);
                PipelineClient = new Server.Client.PipelineClient(env.HostNetId, Port, Id, env.SerializerType);
            }

        }
        internal override void SetPreOp(Environment env)
        {
            PipelineClient = null;
            base.SetPreOp(env);
        }

        private protected override Server.Client.ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // TaskId is sent only for pipeline Type 5; any other type sends 0.
            Server.Client.CreatePipelineIndication objInit = new Server.Client.CreatePipelineIndication(CreationPayload)
            {
                Name = this.Config.Name,
                TaskId = this.Config.Type == 5 ? this.Config.TaskId : 0,
                ObjectState = initialState.ToClientState()
            };

            return env.RuntimeClient.CreatePipeline(objInit);
        }

        internal override Server.Client.ObjectCreateResponse Init(Environment env, ObjectState initialState)
        {
            var result = base.Init(env, initialState);

            // When the object is created directly in SafeOp, the client must be made here, because
            // a later SetSafeOp returns early once State is SafeOp.
            if(State == ObjectState.SafeOp)
            {
                Port = env.RuntimeClient.ReadObjectAdsPort(Id);
                PipelineClient = new Server.Client.PipelineClient(env.HostNetId, Port, Id, env.SerializerType);
            }

            return result;
        }

        internal override void RemoveObject(Environment env)
        {
            PipelineClient = null;
            base.RemoveObject(env);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Both values are stored, and the configuration is written through UpdateConfig, only when
        /// the cycle time differs from the current one; a call with an unchanged cycle time changes
        /// nothing.
        /// </summary>
        internal void SetCycleTime(long cycleTime, uint maxContexts, Environment env)
        {
            if (CycleTime != cycleTime)
            {
                CycleTime = cycleTime;
                MaxContexts = maxContexts;
                UpdateConfig(env);
            }
        }

        /// <summary>
        /// Fails when no client exists, that is before SafeOp.
        /// </summary>
        internal void RegisterAllTypes(byte[] typesPayload)
        {
            PipelineClient.WriteDataTypes(typesPayload);
        }

        #endregion
    }
}
