/*
 * Input pointer whose children are individual input pointers, exposed as a one-dimensional array
 * that starts at index 0 and has one entry per sub symbol. Settings made on the array are mirrored
 * onto its elements. Negation and copy-value parameters are handed out per index when they are
 * parameter arrays and shared otherwise, and they are reapplied whenever the parameter array's
 * content or the element list changes. Related members are distributed the same way: index by
 * index for related arrays, whole for single members. A subscription on each related array keeps
 * the elements in step as that array gains or loses elements, and element link changes are
 * re-raised by the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.ModuleMembers.InternalInterfaces;

namespace TwinCAT.Measurement.Engine
{
    internal class ModuleInputPointerArray : ModuleInputPointer, IArrayModuleMember
    {
        internal ModuleInputPointerArray(ModuleMember.InitParams init, Privalix.TwinCAT.TypeSystem.ITcDataPointer symbol)
            : base(init, symbol)
        {
        }

        internal ModuleInputPointerArray(ModuleMember.InitParams init, DynamicDataAreaSymbolInfo symbol, uint pid = uint.MaxValue)
            : base(init, symbol, pid)
        {
        }

        public virtual DimensionInfo[] Dimensions
        {
            get
            {
                // Example: with 4 sub symbols, the array reports one dimension with Lower 0 and
                // Size 4.
                return
                new[]
                {
                    new DimensionInfo { Lower = 0, Size = (uint)NumSubSymbols }
                };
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

        private void UpdateSubParameter(IModuleParameter org, Action<IModuleParameter, ModuleInputPointer> update)
        {
            // With a parameter array, element i of this array gets parameter element i, and
            // elements beyond the end of the parameter array get null. Example: 3 pointer elements
            // and 2 parameter elements give pars[0], pars[1] and null. Any other parameter,
            // including null, is handed unchanged to every element.
            if (org is ModuleParameterArray orgArray)
            {
                ModuleInputPointer[] subs = SubMember.OfType<ModuleInputPointer>().ToArray();
                ModuleParameter[] pars = orgArray.SubMember.OfType<ModuleParameter>().ToArray();
                for (int i = 0; i < subs.Length; i++)
                {
                    if(i < pars.Length)
                        update(pars[i], subs[i]);
                    else
                        update(null, subs[i]);
                } 
            }
            else
                foreach (ModuleInputPointer sub in SubMember.OfType<ModuleInputPointer>())
                {
                    update(org, sub);
                }
        }

        #region negation extensions

        protected override void OnBeforeNegationParameterChanged()
        {
            base.OnBeforeNegationParameterChanged();
            // Unsubscribes from the outgoing parameter array before it is replaced, so later
            // changes to it no longer reach this array's elements.
            if (NegationParameter is ModuleParameterArray negationArray)
                negationArray.ContentChanged -= NegationParameter_MemberContentChanged;
        }

        protected override void OnNegationParameterChanged()
        {
            base.OnNegationParameterChanged();
            // Subscribes to the new parameter array so that later additions or removals in it
            // redistribute parameters, then applies the current assignment at once.
            if (NegationParameter is ModuleParameterArray negationArray)
                negationArray.ContentChanged += NegationParameter_MemberContentChanged;
            UpdateNegationParameter();
        }

        private void NegationParameter_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            UpdateNegationParameter();
        }

        private void UpdateNegationParameter()
        {
            UpdateSubParameter(NegationParameter, (param, sub) => sub.NegationParameter = param);
        }

        #endregion negation extensions

        #region copyvalue extensions

        protected override void OnBeforeCopyValueParameterChanged()
        {
            base.OnBeforeCopyValueParameterChanged();
            if(CopyValueParameter is ModuleParameterArray copyValueArray)
                copyValueArray.ContentChanged -= CopyValueParameter_MemberContentChanged;
        }

        /// <summary>
        /// Uses the same unsubscribe and subscribe pairing as the negation parameter, applied to
        /// the copy-value parameter.
        /// </summary>
        protected override void OnCopyValueParameterChanged()
        {
            base.OnCopyValueParameterChanged();
            if (CopyValueParameter is ModuleParameterArray copyValueArray)
                copyValueArray.ContentChanged += CopyValueParameter_MemberContentChanged;
            UpdateCopyValueParameter();
        }

        private void CopyValueParameter_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            UpdateCopyValueParameter();
        }

        private void UpdateCopyValueParameter()
        {
            UpdateSubParameter(CopyValueParameter, (param, sub) => sub.CopyValueParameter = param);
        }

        #endregion copyvalue extensions

        #region relation changes

        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            // A related array is tracked through a ContentChanged subscription and its elements
            // were related index by index, so both are undone. A single member was related to
            // every element.
            if (moduleMember is IArrayModuleMember)
            {
                moduleMember.ContentChanged -= RelatedMember_MemberContentChanged;
                RemoveRelatedArrayFromSub(moduleMember);
            }
            else
            {
                RemoveRelatedFromSub(moduleMember);
            }
        }

        private void RemoveRelatedArrayFromSub(ModuleMember moduleMember)
        {
            foreach (var sub in SubMember.OfType<ModuleMember>())
            {
                // Each element of this array drops every element of the related array, not only
                // the one at its own index.
                foreach (var others in moduleMember.SubMember.OfType<ModuleMember>())
                {
                    sub.TryRemoveRelatedMember(others);
                }
            }
        }

        private void RemoveRelatedFromSub(ModuleMember moduleMember)
        {
            foreach (var sub in SubMember.OfType<ModuleMember>())
            {
                sub.TryRemoveRelatedMember(moduleMember);
            }
        }

        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            base.AddedRelatedMember(moduleMember);
            if (moduleMember is IArrayModuleMember)
            {
                moduleMember.ContentChanged += RelatedMember_MemberContentChanged;
                AddRelatedArrayToSub(moduleMember);
            }
            else
            {
                AddRelatedToSub(moduleMember);
            }
        }

        private void AddRelatedArrayToSub(ModuleMember moduleMember)
        {
            ModuleMember[] mySubs = SubMember.OfType<ModuleMember>().ToArray();
            ModuleMember[] otherSubs = moduleMember.SubMember.OfType<ModuleMember>().ToArray();
            // Elements are paired by index, and pairing stops at the shorter array. With 5 own
            // elements and 3 related elements, elements 3 and 4 get nothing.
            for (int i = 0; i < mySubs.Length; i++)
            {
                if (i >= otherSubs.Length)
                    break;
                mySubs[i].AddRelatedMember(otherSubs[i]);
            }
        }

        private void AddRelatedToSub(ModuleMember moduleMember)
        {
            foreach (var sub in SubMember.OfType<ModuleMember>())
            {
                sub.AddRelatedMember(moduleMember);
            }
        }

        private void AddRelatedMemberToNewSub(ModuleMember added)
        {
            // Brings a newly added element up to date with the relations the array already holds.
            // From each related array it takes the element at its own index, if that array is long
            // enough; each single related member is added whole.
            int index = SubMember.OfType<ModuleMember>().ToList().IndexOf(added);
            foreach (var inRel in RelatedMember.OfType<ModuleMember>())
            {
                if (inRel is IArrayModuleMember)
                {
                    var inRelSubs = inRel.SubMember.OfType<ModuleMember>().ToArray();
                    if (inRelSubs.Length > index)
                        added.AddRelatedMember(inRelSubs[index]);
                }
                else
                {
                    added.AddRelatedMember(inRel);
                }
            }
        }

        private void AddNewRelatedSubToSub(ModuleMember parent, IEnumerable<ModuleMember> addedSubRelated)
        {
            ModuleMember[] subs = SubMember.OfType<ModuleMember>().ToArray();
            var parentSubs = parent.SubMember.OfType<ModuleMember>().ToList();
            foreach (var added in addedSubRelated)
            {
                // The related element's index within its parent decides which element of this
                // array receives it. If this array has no element at that index, the element is
                // skipped.
                int index = parentSubs.IndexOf(added); ;
                if (subs.Length > index)
                    subs[index].AddRelatedMember(added);
            }
        }

        private void RelatedMember_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            if (sender is ModuleMember senderModMember)
            {
                AddNewRelatedSubToSub(senderModMember, e.Added.OfType<ModuleMember>());
                // Removed elements of a related array are dropped from every element of this
                // array.
                foreach (var removed in e.Removed.OfType<ModuleMember>())
                {
                    foreach (var sub in SubMember.OfType<ModuleMember>())
                        sub.TryRemoveRelatedMember(removed);
                }
            }
        }
        #endregion relation changes

        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);

            // Parameters are redistributed after each added element, because index-based pairing
            // depends on the element count.
            UpdateNegationParameter();
            UpdateCopyValueParameter();

            if (added is ModuleMember modMember)
                AddRelatedMemberToNewSub(modMember);

            if (added is ModuleInputPointer ptr)
            {
                // Each element's link change is re-raised through this array's own LinkChanged.
                ptr.LinkChanged += SubPointer_LinkChanged ;
            }
        }

        private void SubPointer_LinkChanged(object sender, LinkChangedEventArgs e)
        {
            RaiseLinkChanged(sender, e);
            
        }

        protected override void OnMemberRemoved(IEngineMember removed)
        {
            base.OnMemberRemoved(removed);
            if (removed is ModuleInputPointer ptr)
            {
                // Detaches a removed element from the parameters, links, related members and event
                // subscription it received from this array.
                ptr.NegationParameter = null;
                ptr.CopyValueParameter = null;
                ptr.ClearLinks();
                ptr.LinkChanged -= SubPointer_LinkChanged;
            }

            if (removed is ModuleMember modMember)
                modMember.ClearRelatedMember();
        }


    }
}
