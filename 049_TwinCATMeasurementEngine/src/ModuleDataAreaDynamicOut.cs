/*
 * Represents an output data area whose members come from a dynamic area description, not from a
 * fixed symbol tree. The constructor builds that description from the area symbol. It takes its
 * name, display name and properties, and registers the related parameter names the description
 * lists. When the description raises ContentChanged, outputs for removed symbol infos are dropped
 * first. FillDataArea then reconciles the current symbol infos. Outputs that already exist get
 * their symbol refreshed. Each missing one is created as an array or plain output, receives every
 * related member of the area, and is announced before it is added. Update() only forwards to the
 * description, which drives that event.
 */
namespace TwinCAT.Measurement.Engine
{
    using Privalix.TwinCAT.TypeSystem;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TwinCAT.Measurement.Engine.Definition;

    internal class ModuleDataAreaDynamicOut :
        ModuleDataArea,
        IDynamicModuleOutputArea
    {
        /// <summary>
        /// Single source for the area's name, display name, dimensions, properties, type and
        /// current symbol list.
        /// </summary>
        private readonly DynamicDataAreaOutput _DynamicDataAreaInfo;

        internal ModuleDataAreaDynamicOut(InitParams init, ITcDataArea tcDataArea)
            : base(init, tcDataArea)
        {

            _DynamicDataAreaInfo = new DynamicDataAreaOutput(init.Env, DataAreaSymbol, init.RootName);
            DynamicDisplayName = _DynamicDataAreaInfo.DisplayName;
            // The member name joins the area's short name and the dynamic name, e.g. "Area" and
            // "Out" give "Area.Out".
            Name = tcDataArea.ShortName + "." + _DynamicDataAreaInfo.Name;

            AddProperties(_DynamicDataAreaInfo.Properties);

            ResetSymbol();

            // Subscribed only after name and properties are set, so later content changes go
            // through RemoveMember and FillDataArea.
            _DynamicDataAreaInfo.ContentChanged += DynamicDataAreaInfo_ContentChanged;
            AddRelatedParameterNames();
        }

        /// <summary>
        /// Falls back to the base display name while the description field is still null.
        /// </summary>
        public override string DisplayName => _DynamicDataAreaInfo?.Name ?? base.DisplayName;

        public override string SymbolShortName => Name;

        public DynamicName DynamicDisplayName { get; }

        public override IEnumerable<object> ValuePreview => null;

        public override bool IsDynamic => true;

        public DimensionInfo[] Dimensions => this._DynamicDataAreaInfo.Dimensions;

        /// <summary>
        /// True unless the description reports a single array, meaning the number of sub-symbols
        /// may vary.
        /// </summary>
        public bool HasDynamicSubSymbolCount => !_DynamicDataAreaInfo.IsSingleArray;

        private void AddRelatedParameterNames()
        {
            foreach (string parName in _DynamicDataAreaInfo.RelatedParameterNames)
            {
                this.AddParameterRelated(parName);
            }
        }

        private void DynamicDataAreaInfo_ContentChanged(object sender, DynamicDataAreaContentChangedEventArgs e)
        {
            // Removal runs before refilling, so outputs for vanished symbol infos are gone before
            // the current list is reconciled.
            this.RemoveMember(e.Removed);
            this.FillDataArea();
        }

        private void RemoveMember(IEnumerable<DynamicDataAreaSymbolInfo> removed)
        {
            foreach (DynamicDataAreaSymbolInfo item in removed)
            {
                // Matches by Symbol with ==, and only the first matching sub-member is removed for
                // each removed info.
                ModuleMember moduleMember = SubMember.OfType<ModuleMember>().FirstOrDefault(sub => sub.Symbol == item.Symbol);
                Remove(moduleMember);
                // Only outputs trigger OnOutputRemoved; any other matched member is removed
                // silently.
                if (moduleMember is ModuleOutput output)
                {
                    OnOutputRemoved(output);
                }
            }
        }

        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            // Every related parameter is also handed to the dynamic description before the base
            // bookkeeping runs.
            if ((moduleMember is ModuleParameter parameter))
                _DynamicDataAreaInfo.RegisterRelatedItem(parameter);

            base.AddedRelatedMember(moduleMember);
        }

        private protected virtual void AddOutputRelatedMember(ModuleOutput output)
        {
            // Gives a newly created output every related member the area holds at that moment.
            foreach (ModuleMember member in RelatedMember.OfType<ModuleMember>())
            {
                output.AddRelatedMember(member);
            }
        }

        public void Update()
        {
            _DynamicDataAreaInfo.Update();
        }

        private protected override void FillDataArea()
        {
            foreach (DynamicDataAreaSymbolInfo dynSymbolInfo in _DynamicDataAreaInfo.CurrentSymbolInfos)
            {
                // Existing outputs are matched with DynamicSymboInfoComparer, so a matching output
                // keeps its identity and only its symbol is replaced.
                ModuleOutput outputFound = SubMember
                    .OfType<ModuleOutput>()
                    .FirstOrDefault(x => DynamicSymboInfoComparer.INSTANCE.Equals(x.DynamicSymbolInfo, dynSymbolInfo));

                if (outputFound != null)
                {
                    outputFound.SetDynamicSymbol(dynSymbolInfo);
                }
                else
                {
                    // New outputs receive related members and are announced through OnOutputAdded
                    // before Add puts them into the area.
                    ModuleOutput output = this.CreateOutput(dynSymbolInfo);
                    this.AddOutputRelatedMember(output);
                    OnOutputAdded(output);
                    Add(output);
                }
            }
            // The area's own symbol is set to the main symbol only after all outputs have been
            // reconciled.
            this.SetSymbol(_DynamicDataAreaInfo.MainSymbol);
        }

        private ModuleOutput CreateOutput(DynamicDataAreaSymbolInfo item)
        {
            InitParams init = SubInitParams();
            // Every created output shares the description's property collection, not a fresh one.
            init.Properties = this._DynamicDataAreaInfo.Properties;

            if (item.IsArray)
                return new ModuleOutputArray(init, item);
            return new ModuleOutput(init, item);
        }

        protected internal override object ReadValue(bool forceRead)
        {
            // Outside the Op state the value is the string "offline" instead of a read value.
            if (this.ObjectState != ObjectState.Op)
            {
                return "offline";
            }
            return base.ReadValue(forceRead);
        }

        public override void GenerateSymbolic(Privalix.TwinCAT.TypeSystem.ITcAdsSymbolInfoGen symGen, int port, uint idxGroup)
        {
            // The generated symbol uses the area type's Guid together with this member's Pid; the
            // final argument is passed as null.
            symGen.AddNewSymbol(this.SymbolName, this._DynamicDataAreaInfo.AreaType.Guid, port, idxGroup, Pid, null);
        }

        internal override void ClearAcquisitions()
        {
            // Walks all nested members, so elements of array outputs are cleared too, not just
            // direct children.
            foreach (ModuleOutput output in SubMemberRecursive.OfType<ModuleOutput>())
            {
                output.ClearAcquisition();
            }
        }

        public override IEnumerable<IModuleMember> GetGroupingMember()
        {
            // With a variable sub-symbol count, the area itself is the only grouping member;
            // otherwise base grouping applies.
            if(HasDynamicSubSymbolCount)
            {
                yield return this;
                yield break;
            }
            
            foreach (var item in base.GetGroupingMember()) 
                yield return item;
        }
    }
}
