/*
 * Base for sinks that keep links to data-pointer sources, each link a member created by the
 * derived class through CreateInput. Links are added, removed or cleared through SourceLinks; on
 * the transition to SafeOp the links are turned into Config.Symbols and the derived RefreshSymbols
 * then applies them. After a reset to PreOp the symbols are dropped from the config again, and
 * disposing clears every link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents a file sink (data logger) on the runtime server.
    /// </summary>
    internal abstract class Sink_Base<T> : EngineContainer<T>, ISink, IDataPointerSink where T : MeasurementObjectContent
    {
        /// <summary>
        /// config.Title is read in the base call, and InitMOC is called with initNow false only
        /// when a config is given.
        /// </summary>
        internal Sink_Base(Environment env, SinkConfig_Base config) : base(env, config.Title)
        {
            Config = config;
            SourceLinks = new EngineReferenceCollection<ISinkMember>();
            if (Config != null)
            {
                InitMOC(initNow: false);
            }
        }
        /// <summary>
        /// This constructor leaves Config unset and uses the fixed title LoggerSink.
        /// </summary>
        internal Sink_Base(Environment env) : base(env, "LoggerSink")
        {
            SourceLinks = new EngineReferenceCollection<ISinkMember>();
        }

        internal SinkConfig_Base Config { get; private protected set; }
        private protected EngineReferenceCollection<ISinkMember> SourceLinks { get; }

        public void AddLink(IDataPointerSource_Internal source, string customSymbolName)
        {
            // A custom name already used by another link makes the link fail with an error message
            // instead of an exception; null or empty names always pass.
            if (!ValidateCustomSymbolName(customSymbolName)) 
            {
                RaiseMessage($"Cannot link '{source.Name}': custom symbol name '{customSymbolName}' is invalid.", MessageEventArgs.MessageType.Error);
                return; 
            }

            // Links are matched by BaseInput, so linking the same source again keeps the first
            // link and ignores the new custom name.
            ISinkMember link = (from x in SourceLinks.SubMember where x.BaseInput == source select x).FirstOrDefault();
            if (link == null)
            {
                link = CreateInput(source, customSymbolName);
                SourceLinks.Add(link);
            }
        }
        public void AddLink(IDataPointerSource source, string customSymbolName = null)
        {
            AddLink((IDataPointerSource_Internal)source, customSymbolName);
        }
        public void RemoveLink(IDataPointerSource_Internal source)
        {
            // The source is passed as the state argument, and the predicate compares it with each
            // link's BaseInput.
            if (SourceLinks.Find((state, item) => item.BaseInput == state, source, out ISinkMember link))
            {
                RemoveLink(link);
            }
        }
        public void RemoveLink(ISinkMember link)
        {
            SourceLinks.Remove(link);
        }
        private protected bool ValidateCustomSymbolName(string custom) 
        { 
            if (string.IsNullOrEmpty(custom)) { return true; }
            // The check uses exact string equality, so names differing only in case both pass.
            if (SourceLinks.SubMember.Any(a => a.CustomSymbolName == custom)) 
            {
                RaiseMessage($"A symbol with the custom name '{custom}' already exists.", MessageEventArgs.MessageType.Error);
                return false; 
            }
            return true; 
        }
        internal void RemoveSourceLink(ISinkMember rem)
        {
            if (SourceLinks.SubMember.Contains(rem)) { SourceLinks.Remove(rem); }
        }
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            // SetSymbols runs before RefreshSymbols so the derived class applies the links as they
            // are at this transition.
            if (stateTrans.IsSetSafeOp())
            {
                SetSymbols();
                RefreshSymbols(Env);
            }
        }

        protected override void OnAfterStateChange(StateTransition stateTrans)
        {
            if (stateTrans.IsResetPreOp() && Config.Symbols != null) { Config.Symbols = null; }//so that the symbols dont get serialized on saving engine state
            base.OnAfterStateChange(stateTrans);
        }

        private protected virtual IEnumerable<Symbol> InputSymbols()
        {
            foreach (ISinkMember item in SourceLinks.SubMember)
            {
                yield return item.CreateConfigSymbol();
            }
        }

        private protected virtual void SetSymbols()
        {
            // ToList takes a snapshot; links added or removed later only show up after the next
            // SetSymbols.
            Config.Symbols = InputSymbols().ToList();
        }
        private protected abstract ISinkMember CreateInput(IDataPointerSource_Internal source, string customSymbolName);
        private protected abstract void RefreshSymbols(Environment env);
        public void ClearLinks()
        {
            // The copy is needed because RemoveLink changes SourceLinks while the loop runs.
            foreach (ISinkMember link in SourceLinks.SubMember.ToList())
            {
                RemoveLink(link);
            }
        }
        protected override void Dispose(bool disposing)
        {
            // Links are cleared only on an explicit dispose that hasn't happened yet.
            if (disposing && !_Disposed)
            {
                ClearLinks();
            }
            base.Dispose(disposing);
        }
    }
}
