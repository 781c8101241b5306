/*
 * Trigger action that sets another engine object to a given state. The config holds the trigger
 * object id, the target module and the target state. The client object sends the module's Id and
 * the state as a number to the runtime, created with the trigger id as task id. The engine object
 * marks a controllable target as having dynamic status when a transition sets Op and clears the
 * mark on a transition that resets SafeOp.
 */
using System;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    #region Configuration
    public class SetModuleStateConfig : TriggerActionConfig_Base
    {
        public SetModuleStateConfig(uint triggerOid, IEngineObject module, ObjectState state, uint flags = 0) 
            : base(triggerOid, flags)
        {
            this.Module = module;
            this.State = state;
        }

        public IEngineObject Module { get; set; }

        public ObjectState State { get; set; }
    }
    #endregion
    #region Client Object

    internal class MOC_SetModuleState : MOC_TriggerAction_Base<Server.Client.SetModuleState>
    {
        public MOC_SetModuleState(SetModuleStateConfig config)
            : base(config)
        {

        }

        public new SetModuleStateConfig Config
            => (SetModuleStateConfig)this.Base_Config;

        /// <summary>
        /// Module must be set by the time the payload is built, because its Id is read here; the
        /// state is sent as the enum's numeric value cast to uint.
        /// </summary>
        private protected override Server.Client.SetModuleState BuildCreationPayload(Environment env)
            => new Server.Client.SetModuleState()
            {
                Flags = this.Config.Flags,
                Oid = this.Config.Module.Id,
                State = (uint)this.Config.State
            };

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var createIndication = new CreateSetModuleStateIndication(this.CreationPayload)
            {
                TaskId = this.Config.TriggerOid,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateSetModuleState(createIndication);
        }
    }
    #endregion
    #region SetModuleState
    internal class SetModuleState : TriggerAction_Base<MOC_SetModuleState>, ISetModuleState
    {
        public SetModuleState(Environment env, SetModuleStateConfig config)
            : base(env, config)
        {
        }

        public new SetModuleStateConfig Config
            => (SetModuleStateConfig)base.Config;

        private protected override MOC_SetModuleState CreateMOC()
            => new MOC_SetModuleState(this.Config);

        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetOp())
            {
                // Only targets that implement IControlEngineObject are flagged; any other module
                // is left as it is.
                if(Config.Module is  IControlEngineObject controlModule)
                {
                    controlModule.IsDynamicStatus = true;
                }
            }
            else if (stateTrans.IsResetSafeOp())
            {
                // Clearing the mark mirrors the Op case, so the flag lasts only from entering Op
                // to the SafeOp reset.
                if (Config.Module is IControlEngineObject controlModule)
                {
                    controlModule.IsDynamicStatus = false;
                }
            }
        }
    }
    #endregion
}
