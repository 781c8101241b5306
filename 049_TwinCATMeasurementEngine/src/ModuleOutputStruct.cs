/*
 * Represents a struct-typed output whose fields are child outputs. The symbol constructor builds
 * them through ModuleOutputFactory, sharing this struct's properties, while the dynamic
 * constructor creates no children. Each child's IsLinkedChanged is re-raised with the child as
 * sender, and its acquisition request is passed on to this struct's subscribers. Grouping is
 * refused, because TryAddToGroup always returns false.
 */
namespace TwinCAT.Measurement.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Privalix.TwinCAT.TypeSystem;

    internal class ModuleOutputStruct : ModuleOutput,
        IModuleMemberGroupInternal
    {
        internal ModuleOutputStruct(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol)
            : base(init, dynamicSymbol)
        {
        }

        internal ModuleOutputStruct(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {
            // Children get fresh sub-init parameters but share this struct's property collection.
            init = SubInitParams();
            init.Properties = _Properties;
            foreach (ITcSymbol item in symbol.SubSymbols)
            {
                ModuleOutput output = ModuleOutputFactory.Create(init, item);
                // Add output
                AddOutput(output);
            }
        }

        public override bool UseInWorkbench 
        { 
            get
            {
                return base.UseInWorkbench || AnySubUseInWorkbench;
            }

            internal set
            {
                base.UseInWorkbench = value;
            }
        }


        public IEnumerable<IModuleOutput> Member => SubMember.OfType<IModuleOutput>();
            
        private void AddOutput(ModuleOutput output)
        {
            // Handlers are attached before Add so that events from the child are forwarded from
            // the start.
            output.IsLinkedChanged += Output_IsLinkedChanged;
            output.EngineAcquisitionOrder += Output_EngineAcquisitionOrder;
            Add(output);
        }

        public override void UpdateValueFromServer(ModuleMember member)
        {
            // With no local value, only the update notification is raised; otherwise the base
            // update runs.
            if (LocalValue == null)
            {
                RaiseUpdateValueFromServer();
            }
            else
            {
                base.UpdateValueFromServer(member);
            }
        }


        private void Output_EngineAcquisitionOrder(object sender, AcquisitionEventArgs e)
        {
            // The same args object is passed on, so the struct's subscribers fill the child's
            // acquisition.
            RaiseEngineAcqusitionOrder(e);
        }

        private void Output_IsLinkedChanged(object sender, EventArgs e)
        {
            // The child, not the struct, is reported as the sender.
            RaiseIsLinkedChanged(sender);
        }

        public bool TryAddToGroup(IModuleMember member)
        {
            return false;
        }
    }
}
