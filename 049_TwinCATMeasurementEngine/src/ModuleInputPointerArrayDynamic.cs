/*
 * Input pointer array whose elements come from a dynamic description of the pointer instead of a
 * fixed symbol layout. A DynamicDataAreaInputPointer built from the symbol supplies names,
 * properties, related parameter names and the current list of element symbol infos. On each
 * content change of that description, removed elements are taken out and FillDataArea reconciles
 * the rest, updating existing elements and creating new pointers or nested pointer arrays.
 * ActivateLink writes either the array's own link or one link record per element to the object
 * parameter in one block. Element link changes are also published through LinkChangedOnMember.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.ModuleMembers.InternalInterfaces;

namespace TwinCAT.Measurement.Engine
{
    internal class ModuleInputPointerArrayDynamic : ModuleInputPointerArray, IDynamicModuleInputPointer, IDynamicModuleMember
    {
        private readonly DynamicDataAreaInputPointer _DataPointerInfo;
        private readonly KeyValuePair<string, string>[] _ChildProperties;

        internal ModuleInputPointerArrayDynamic(ModuleMember.InitParams init, Privalix.TwinCAT.TypeSystem.ITcArrayDataPointer symbol)
            : base(init, symbol)
        {
            // Order matters: the dynamic info must exist before the name, properties and related
            // parameter names are taken from it. The child property list is copied only after
            // AddProperties has run.
            _DataPointerInfo = new DynamicDataAreaInputPointer(init.Env, symbol, init.RootName);

            DynamicDisplayName = _DataPointerInfo.DisplayName;
            Name = symbol.ShortName + "." + _DataPointerInfo.Name;
            AddProperties(_DataPointerInfo.Properties);

            _DataPointerInfo.ContentChanged += DpInfo_ContentChanged;
            AddRelatedParameterNames();
            // The array starts with its own workbench flag cleared; it is still reported as used
            // when any element is.
            _UseInWorkbench = false;
            // Elements inherit every property except WBC_SizeRelationParameter.
            _ChildProperties = _Properties.Where(kvp => kvp.Key != "WBC_SizeRelationParameter").ToArray();
        }

        public override string DisplayName
        {
            get
            {
                // Falls back to the base name while _DataPointerInfo is null.
                return _DataPointerInfo?.Name ?? base.DisplayName;
            }
        }

        public override string SymbolShortName
        {
            get
            {
                return Name;
            }
        }

        public TwinCAT.Measurement.Engine.Definition.DynamicName DynamicDisplayName { get; }

        private Privalix.TwinCAT.TypeSystem.ITcArrayDataPointer ArrayPointer
        {
            get
            {
                return Symbol?.As<Privalix.TwinCAT.TypeSystem.ITcArrayDataPointer>();
            }
        }

        #region overrides

        public override bool IsDynamic => true;

        public override bool IsArray => true;

        #endregion

        public bool HasDynamicSubSymbolCount
        {
            get
            {
                // A description that is not a single array means the element count can change.
                return !_DataPointerInfo.IsSingleArray;
            }
        }

        #region Dynamic

        private void AddRelatedParameterNames()
        {
            foreach (string paraName in _DataPointerInfo.RelatedParameterNames)
            {
                AddParameterRelated(paraName);
            }
        }

        private void DpInfo_ContentChanged(object sender, DynamicDataAreaContentChangedEventArgs e)
        {
            // Removals are applied first, so FillDataArea only sees elements that still have a
            // symbol info.
            RemoveMember(e.Removed);
            FillDataArea();

        }

        private void RemoveMember(IEnumerable<DynamicDataAreaSymbolInfo> removed)
        {
            foreach (var item in removed)
            {
                var member = SubMember.OfType<ModuleMember>().FirstOrDefault(
                    sub => sub.Symbol == item.Symbol);

                Remove(member);
            }
        }

        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            // Related parameters are registered with the dynamic info before the base class
            // distributes them to the elements.
            if (moduleMember is ModuleParameter parameter)
            {
                _DataPointerInfo.RegisterRelatedItem(parameter);
            }

            base.AddedRelatedMember(moduleMember);
        }

        public void Update()
        {
            _DataPointerInfo.Update();
        }

        #endregion Dynamic

        private protected void FillDataArea()
        {
            var symbols = _DataPointerInfo.CurrentSymbolInfos;
            for (int i = 0; i < symbols.Length; i++)
            {
                var symbol = symbols[i];

                // An existing element is matched by comparing its dynamic symbol info with
                // DynamicSymboInfoComparer. On a match the element object is kept and only
                // receives the new symbol info.
                var member = SubMember.OfType<ModuleInputPointer>().FirstOrDefault(
                    modInPtr => DynamicSymboInfoComparer.INSTANCE.Equals(modInPtr.DynamicSymbolInfo, symbol));
                if (member != null)
                {
                    member.SetDynamicSymbol(symbol);
                }
                else
                {
                    var init = SubInitParams();
                    init.Properties = _ChildProperties;
                    // New elements get the child properties and this array's Pid. A symbol info
                    // that is itself an array becomes a nested ModuleInputPointerArray.
                    if (symbol.IsArray)
                    {
                        var sub = new ModuleInputPointerArray(init, symbol, Pid);
                        base.Add(sub);
                    }
                    else
                    {
                        var sub = new ModuleInputPointer(init, symbol, Pid);
                        base.Add(sub);
                    }
                }
            }
            // Reapplies the array's own pointer symbol after the element list has been reconciled.
            SetSymbol(ArrayPointer);
        }

        #region read+write values

        protected internal override object ReadValue(bool forceRead)
        {
            // Outside the Op state, the text "offline" is returned instead of a read value.
            if (ObjectState != TwinCAT.Measurement.Engine.ObjectState.Op)
                return "offline";

            return base.ReadValue(forceRead);
        }

        public override object ReadValue()
        {
            // Returns one value per element, in element order.
            return SubMember.OfType<ModuleMember>().Select(x => x.ReadValue()).ToArray();
        }
        #endregion read+write values

        public override IEnumerable<IModuleMember> GetGroupingMember()
        {
            // With a changing element count, the array is grouped as one unit; with a fixed count,
            // each element is grouped on its own.
            if(HasDynamicSubSymbolCount)
            {
                yield return this;
            }
            else
            {
                foreach (var sub in SubMember.OfType<IModuleMember>())
                {
                    yield return sub;
                }
            }
        }

        #region Links

        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);
            // This handler is added alongside the one the base class subscribes, so an element's
            // link change is raised both as LinkChanged and as LinkChangedOnMember.
            if(added is ModuleInputPointer modInPtr)
            {
                modInPtr.LinkChanged += Member_OnLinkChanged;
            }
        }

        protected override void OnMemberRemoved(IEngineMember removed)
        {
            if (removed is ModuleInputPointer modInPtr)
            {
                modInPtr.LinkChanged -= Member_OnLinkChanged;
            }
            base.OnMemberRemoved(removed);
        }

        private void Member_OnLinkChanged(object sender, LinkChangedEventArgs e)
        {
            RaiseLinkOnMemberChanged(sender, e);
        }

       public event EventHandler<LinkChangedEventArgs> LinkChangedOnMember;

        private protected void RaiseLinkOnMemberChanged(object sender, LinkChangedEventArgs e)
        {
            LinkChangedOnMember?.Invoke(sender, e);
        }

        public override void ActivateLink()
        {
            // Each link record takes 16 bytes. With its own Link the array writes one record;
            // otherwise it writes one record per element in element order, so 3 elements give a
            // 48-byte block.
            int linkLen = 16;
            if(Link == null)
            {
                linkLen *= SubMember.OfType<ModuleInputPointer>().Count();
            }
            byte[] data = new byte[linkLen];
            using (MemoryStream s = new MemoryStream(data))
            using (BinaryWriter writer = new BinaryWriter(s))
            {
                if (Link != null)
                {
                    WriteLink(writer);
                }
                else
                {
                    foreach (var sub in SubMember.OfType<ModuleInputPointer>())
                    {
                        sub.WriteLink(writer);
                    }
                }

            }
            Env.RuntimeClient.WriteObjectParameter(
                Oid, Pid, 
                data
                );
        }

        public override void DeactivateLink()
        {
             // Mirrors ActivateLink: one empty record for the array's own link, or one empty
             // record per element.
             int numEmpty = 1;
            if (Link == null)
            {
                numEmpty = SubMember.OfType<ModuleInputPointer>().Count();
            }
            Env.RuntimeClient.WriteObjectParameter(
                Oid, Pid,
                IModuleInputPointerInternalExtension.GetEmptyLinkData(numEmpty)
                );
        }


        #endregion
    }
}
