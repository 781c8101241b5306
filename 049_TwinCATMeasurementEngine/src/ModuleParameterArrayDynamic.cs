/*
 * Represents an array parameter whose elements are rebuilt from a DynamicDataAreaParameter, which
 * supplies the current element symbols, dimensions, display name and properties. The constructor
 * copies that object's display name and properties, registers its related parameter names, and
 * subscribes to its ContentChanged. On each change, elements that disappeared are removed and
 * FillDataArea runs: it resets the symbol, rereads the value, and updates matching elements or
 * creates new ones. New elements receive the array's properties without the size-relation and
 * data-area keys.
 */
using System.Collections.Generic;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Helper;

#nullable enable
namespace TwinCAT.Measurement.Engine
{
    internal class ModuleParameterArrayDynamic : ModuleParameterArray, IDynamicModuleParameter
    {
        private readonly KeyValuePair<string, string>[] _ChildProperties;
        private readonly DynamicDataAreaParameter _DynamicParameterInfo;

        override public string DisplayName => _DynamicParameterInfo?.ParameterName ?? base.DisplayName;
        public DynamicName DynamicDisplayName { get; }

        public override DimensionInfo[] Dimensions => _DynamicParameterInfo.Dimensions;
        public override bool IsDynamic => true;
        public bool HasDynamicSubSymbolCount => !_DynamicParameterInfo.IsSingleArray;
        internal ModuleParameterArrayDynamic(InitParams init, ITcArrayParameter symbol) :
          base(init, symbol)
        {
            // Dynamic arrays start excluded from the workbench.
            _UseInWorkbench = false;

            _DynamicParameterInfo = new DynamicDataAreaParameter(init.Env, symbol, init.RootName);
            DynamicDisplayName = _DynamicParameterInfo.DisplayName;
            this.AddProperties(_DynamicParameterInfo.Properties);

            _DynamicParameterInfo.ContentChanged += DynamicParameterInfo_ContentChanged;
            AddRelatedParameterNames();

            // Captured after AddProperties, so elements also inherit the properties taken from the
            // dynamic parameter info, minus those two keys.
            _ChildProperties = _Properties.Where(kvp => kvp.Key != "WBC_SizeRelationParameter" && kvp.Key != "WBC_DynamicDataArea").ToArray();
        }

        private void AddRelatedParameterNames()
        {
            foreach (string paraName in this._DynamicParameterInfo.RelatedParameterNames)
            {
                this.AddParameterRelated(paraName);
            }
        }

        private void DynamicParameterInfo_ContentChanged(object? sender, DynamicDataAreaContentChangedEventArgs e)
        {
            this.RemoveMember(e.Removed);
            this.FillDataArea();
        }

        /// <summary>
        /// Elements are matched to removed symbol infos by symbol name.
        /// </summary>
        private void RemoveMember(IEnumerable<DynamicDataAreaSymbolInfo> removed)
        {
            foreach (DynamicDataAreaSymbolInfo item in removed)
            {
                ModuleMember? subMember = this.SubMember.OfType<ModuleMember>().FirstOrDefault(sub => sub.Symbol.Name == item.Symbol.Name);
                this.Remove(subMember!);
            }
        }
        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            // Parameters are registered with the dynamic info before the base class links them to
            // elements.
            if (moduleMember is ModuleParameter param)
            {
                this._DynamicParameterInfo.RegisterRelatedItem(param);
            }
            base.AddedRelatedMember(moduleMember);
        }

        protected override void AddedEffectedByItem(ModuleMember moduleMember)
        {
            // Skips base.AddedEffectedByItem and only distributes the item to the elements.
            this.AddEffectedByToSubs(moduleMember);
        }

        public void Update()
        {
            this._DynamicParameterInfo.Update();
        }

        private void FillDataArea()
        {
            // The array symbol and its value are refreshed before elements are reconciled against
            // the current symbol infos.
            this.SetSymbol(this._DynamicParameterInfo.Parameter);
            this.ReadValue(true);
            InitParams init = this.SubInitParams();
            init.Properties = this._ChildProperties;

            foreach (var item in this._DynamicParameterInfo.CurrentSymbolInfos)
            {
                // An existing element matched by DynamicSymboInfoComparer keeps its identity and
                // only receives the new symbol info. An unmatched info becomes a new
                // ModuleParameterArray or ModuleParameter, depending on whether it is an array.
                var subMember = this.SubMember.OfType<ModuleParameter>().FirstOrDefault(para => DynamicSymboInfoComparer.INSTANCE.Equals(para.DynamicSymbolInfo, item));
                if (subMember != null)
                {
                    subMember.SetDynamicSymbol(item);
                }
                else
                {
                    if (item.IsArray)
                    {
                        var ar = new ModuleParameterArray(init, item);
                        this.Add(ar);
                    }
                    else
                    {
                        var single = new ModuleParameter(init, item);
                        this.Add(single);
                    }
                }
            }
        }

        protected override void WriteValueToSubMember()
        {
            // With exactly one element whose symbol info is an array and whose byte size equals
            // the local value's, the whole local value is handed to it directly. Any other case
            // takes the base path.
            if (this.SubMemberCount == 1 && this._DynamicParameterInfo.CurrentSymbolInfos[0].IsArray)
            {
                var sub = this.MemberCollection[0] as ModuleMember;
                if (this.LocalValue!.ByteSize == sub!.ByteSize)
                {
                    sub.SetLocalSymbolValue(this.LocalValue);
                    return;
                }
            }
            base.WriteValueToSubMember();
        }

        public override IEnumerable<IModuleMember> GetGroupingMember()
        {
            // With a dynamic element count the array is grouped as one member. Otherwise each of
            // its elements is yielded instead.
            if (this.HasDynamicSubSymbolCount)
            {
                yield return this;
            }
            else
            {
                foreach (IModuleMember item in this.SubMember.OfType<IModuleMember>())
                {
                    yield return item;
                }
            }
        }
    }
}
