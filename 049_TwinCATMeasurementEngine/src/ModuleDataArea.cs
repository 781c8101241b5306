/*
 * Base for module data areas. The area has no link mode of its own, and its children are module
 * outputs and other members. It reports itself as used in the workbench when it or any child is,
 * and it registers the children's workbench-enabled outputs with a symbol generator. It keeps
 * output pairs linked through their UseAsLinkVariable names as outputs are added or removed, and
 * it passes effect relations and written values down to its children. Derived classes supply
 * FillDataArea to populate the children.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Definition;

namespace TwinCAT.Measurement.Engine
{
    internal abstract class ModuleDataArea : ModuleMember, IMemberArea
    {
        private protected abstract void FillDataArea();


        public override LinkMode LinkType
        {
            get
            {
                return LinkMode.None;
            }
        }

        internal ModuleDataArea(InitParams init, Privalix.TwinCAT.TypeSystem.ITcDataArea tcDataArea)
            : base(init, tcDataArea)
        {

        }

        internal Privalix.TwinCAT.TypeSystem.ITcDataArea DataAreaSymbol
        {
            get
            {
                return Symbol.As<Privalix.TwinCAT.TypeSystem.ITcDataArea>();
            }
        }

        public override bool UseInWorkbench
        {
            get
            {
                // The getter also counts children, so an area whose own flag is false still
                // reports true when any sub member is used. The setter changes only the area's own
                // flag.
                return base.UseInWorkbench || AnySubUseInWorkbench;
            }
            internal set
            {
                base.UseInWorkbench = value;
            }
        }

        /// <summary>
        /// Adds one symbol for each ModuleOutput child with UseInWorkbench set, using the output's
        /// name, type guid and Pid together with the caller's port and index group. Other children
        /// are skipped.
        /// </summary>
        public virtual void GenerateSymbolic(Privalix.TwinCAT.TypeSystem.ITcAdsSymbolInfoGen symGen, int port, uint idxGroup)
        {

            foreach (var item in SubMember.OfType<ModuleOutput>())
            {
                if (item.UseInWorkbench)
                    symGen.AddNewSymbol(item.SymbolName,
                        item.Symbol.Type.Guid,
                        port,
                        idxGroup,
                        item.Pid,
                        null,
                        "");
            }
        }

        protected void OnOutputAdded(ModuleOutput output)
        {
            // Matching works both ways. An existing output whose UseAsLinkVariable names the new
            // output is pointed at it, and the new output is pointed at any existing output its
            // own UseAsLinkVariable names.
            foreach (var item in SubMember.OfType<ModuleOutput>())
            {
                if (item.UseAsLinkVariable == output.SymbolShortName)
                    item.LinkRelatedOutput = output;
                if (output.UseAsLinkVariable == item.SymbolShortName)
                    output.LinkRelatedOutput = item;
            }
        }

        protected void OnOutputRemoved(ModuleOutput output)
        {
            // Clears the removed output's own link and every reference that other outputs still
            // hold to it, so no sibling keeps a pair with a removed output.
            output.LinkRelatedOutput = null;
            foreach (var item in SubMember.OfType<ModuleOutput>())
            {
                if (item.LinkRelatedOutput == output)
                {
                    item.LinkRelatedOutput = null;
                }
            }
        }

        protected override void WriteValueToSubMember()
        {
            // Only the case of one sub symbol and one child is handled here; every other layout
            // goes through the base distribution.
            if (NumSubSymbols == 1 && SubMemberCount == 1)
            {
                // Dataarea with single member -> value should be written to member
                if (MemberCollection[0] is ModuleMember middleArea)
                    if (middleArea.TypeName == TypeName)
                    { // Dataarea with new value (code genrated Dataarea) -> value should be inserted in member
                        // write the LocalValue to member because of several subscriptions to dataarea
                        middleArea.SetLocalSymbolValue(LocalValue);
                        return;
                    }
            }


            base.WriteValueToSubMember();
        }

        internal override void TryAddEffectByItem(ModuleMember moduleMember)
        {
            // Effect relations are passed down, so each direct child is offered the same item as
            // the area itself.
            base.TryAddEffectByItem(moduleMember);
            foreach (var item in SubMember.OfType<ModuleMember>())
            {
                item.TryAddEffectByItem(moduleMember);
            }
        }
        protected override void AddedEffectedByItem(ModuleMember moduleMember)
        {
            base.AddedEffectedByItem(moduleMember);
            foreach (var item in SubMember.OfType<ModuleMember>())
            {
                item.AddEffectedByItem(moduleMember);
            }
        }

        /// <summary>
        /// Overridable hook that does nothing at this level.
        /// </summary>
        internal virtual void ClearAcquisitions()
        {
            // do nothing
        }

        public override IEnumerable<IModuleMember> GetGroupingMember()
        {
            return
                SubMember.OfType<IModuleMember>();
        }

    }
}
