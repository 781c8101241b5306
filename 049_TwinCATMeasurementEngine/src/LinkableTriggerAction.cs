/*
 * Generic bases for trigger actions whose inputs can be linked to sources. The client-object and
 * configuration classes here only pass their config on to the trigger action bases.
 * LinkableTriggerAction keeps its linked inputs in SourceLinks. Subclasses create inputs through
 * AddSourceLinkInt and rebuild the links in RefreshSourceLinks, which runs after the base handling
 * of every transition that sets SafeOp. Contains and Remove accept any IInputBase and act only
 * when it is of the action's input type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    #region Client Object
    internal abstract class MOC_LinkableTriggerAction<T> : MOC_TriggerAction_Base<T>
        where T : Server.Client.IPayloadContent
    {
        public MOC_LinkableTriggerAction(LinkableTriggerActionConfig config)
            : base(config)
        {
        }
    }
    #endregion
    #region Configuration
    public class LinkableTriggerActionConfig : TriggerActionConfig_Base
    {
        public LinkableTriggerActionConfig(uint triggerOid, uint flags = 0)
            : base(triggerOid, flags)
        {
        }
    }
    #endregion

    internal abstract class LinkableTriggerAction<TMoc, TInput> : TriggerAction_Base<TMoc>, ILinkableTriggerActionInternal
        where TMoc : MeasurementObjectContent
        where TInput : ILinkableTriggerActionInput
    {
        protected abstract TInput AddSourceLinkInt(ILinkableSource source);

        protected abstract void RefreshSourceLinks();

        public LinkableTriggerAction(Environment env, LinkableTriggerActionConfig config) 
            : base(env, config)
        {
            this.SourceLinks = new EngineReferenceCollection<TInput>();
            this.InitMOC(false);
        }

        private protected EngineReferenceCollection<TInput> SourceLinks
        {
            get;
        }

        /// <summary>
        /// Returns false when the input is not among SourceLinks.SubMember, so callers can tell
        /// whether anything was removed.
        /// </summary>
        internal virtual bool RemoveSourceLink(TInput remove)
        {
            if (this.SourceLinks.SubMember.Contains(remove))
            {
                this.SourceLinks.Remove(remove);
                return true;
            }
            return false;
        }

        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);

            if (stateTrans.IsSetSafeOp())
            {
                this.RefreshSourceLinks();
            }
        }

        public bool Contains(IInputBase input)
        {
            if(input is TInput src)
            {
                return this.SourceLinks.SubMember.Contains(src);
            }

            return false;
        }
        public void Remove(IInputBase input)
        {
            if (input is TInput src)
            {
                // The result of RemoveSourceLink is dropped, so an input that is not linked is
                // ignored without a report.
                this.RemoveSourceLink(src);
            }
        }
    }
}
