/*
 * Extends a parameter to an array whose elements are sub-members, and mirrors two of the array's
 * relations onto those elements: related members and effected-by items. When the partner is itself
 * an array, elements are paired by position, element i with partner element i up to the shorter
 * length. In that case the array also subscribes to the partner's ContentChanged so that partner
 * elements added later are paired too. A non-array partner is attached to every element instead.
 * Elements added to this array pick up the existing relations, removed ones clear theirs, and
 * workbench use is pushed down to every parameter element.
 */
using System.Collections.Generic;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Engine.Config;

#nullable enable
namespace TwinCAT.Measurement.Engine
{
    internal class ModuleParameterArray : ModuleParameter, IModuleParameterArray
    {
        internal ModuleParameterArray(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol) :
            base(init, dynamicSymbol)
        {
        }

        internal ModuleParameterArray(InitParams init, ITcSymbol symbol) :
            base(init, symbol)
        {
        }

        /// <summary>
        /// The default is one dimension starting at 0 whose size is the current sub-symbol count.
        /// For example, 8 elements give Lower 0, Size 8.
        /// </summary>
        public virtual DimensionInfo[] Dimensions
            => new DimensionInfo[] { new DimensionInfo() { Lower = 0, Size = (uint)this.NumSubSymbols } };

        public override bool UseInWorkbench
        {
            // The array counts as used when it or any element is used. The setter stores only the
            // array's own flag.
            get => base.UseInWorkbench || this.AnySubUseInWorkbench;
            internal set => base.UseInWorkbench = value;
        }

        /// <summary>
        /// Undoes AddedRelatedMember: it unsubscribes from an array partner and removes its element
        /// pairs, or removes a plain partner from every element.
        /// </summary>
        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            if (moduleMember is IArrayModuleMember)
            {
                moduleMember.ContentChanged -= this.RelatedMember_MemberContentChanged;
                this.RemoveRelatedArrayFromSub(moduleMember);
            }
            else
            {
                this.RemoveRelatedFromSub(moduleMember);
            }
        }
        /// <summary>
        /// Tries every partner element against every own element rather than only index pairs. For
        /// example, 3 own and 2 partner elements give 6 removal attempts.
        /// </summary>
        private void RemoveRelatedArrayFromSub(ModuleMember moduleMember)
        {
            foreach (var sub in this.SubMember.OfType<ModuleMember>())
            {
                foreach (var subRelated in moduleMember.SubMember.OfType<ModuleMember>())
                {
                    sub.TryRemoveRelatedMember(subRelated);
                }
            }
        }

        private void RemoveRelatedFromSub(ModuleMember moduleMember)
        {
            foreach (var sub in this.SubMember.OfType<ModuleMember>())
            {
                sub.TryRemoveRelatedMember(moduleMember);
            }
        }
        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            base.AddedRelatedMember(moduleMember);
            // Only array partners are watched for content changes, because only their elements are
            // paired by index.
            if (moduleMember is IArrayModuleMember)
            {
                moduleMember.ContentChanged += this.RelatedMember_MemberContentChanged;
                this.AddRelatedArrayToSub(moduleMember);
            }
            else
            {
                this.AddRelatedToSub(moduleMember);
            }
        }
        /// <summary>
        /// Pairs by index and stops at the shorter array. For example, 4 own and 3 partner elements
        /// link 0-0, 1-1 and 2-2, and element 3 gets no partner element.
        /// </summary>
        private void AddRelatedArrayToSub(ModuleMember moduleMember)
        {
            var thisSubs = this.SubMember.OfType<ModuleMember>().ToArray();
            var relSubs = moduleMember.SubMember.OfType<ModuleMember>().ToArray();
            for (int i = 0; i < thisSubs.Length; i++)
            {
                if (i >= relSubs.Length) break;

                thisSubs[i].AddRelatedMember(relSubs[i]);
            }
        }

        private void AddRelatedToSub(ModuleMember moduleMember)
        {
            foreach (var sub in this.SubMember.OfType<ModuleMember>())
            {
                sub.AddRelatedMember(moduleMember);
            }
        }

        /// <summary>
        /// For a newly added element, finds its index and walks the array's related members,
        /// skipping the one named by SizeRelationParameter. An array partner contributes its
        /// element at that index if it has one, and any other partner is linked as a whole.
        /// </summary>
        private void AddRelatedMemberToNewSub(ModuleMember added)
        {
            var parentList = this.SubMember.OfType<ModuleMember>().ToList();
            int index = parentList.IndexOf(added);

            foreach (var related in this.RelatedMember.OfType<ModuleMember>())
            {
                if (related.SymbolShortName == this.SizeRelationParameter) continue;
                if (related is IArrayModuleMember)
                {
                    var subRelateds = related.SubMember.OfType<ModuleMember>().ToArray();
                    if (subRelateds.Length > index)
                    {
                        added.AddRelatedMember(subRelateds[index]);
                    }
                }
                else
                {
                    added.AddRelatedMember(related);
                }
            }
        }

        /// <summary>
        /// Links each partner element just added to the own element at the same position in the
        /// partner's list, when such an own element exists.
        /// </summary>
        private void AddNewRelatedSubToSub(ModuleMember parent, IEnumerable<ModuleMember> addedSubRelated)
        {
            var subs = this.SubMember.OfType<ModuleMember>().ToArray();
            var parentList = parent.SubMember.OfType<ModuleMember>().ToList();
            foreach (var subRelated in addedSubRelated)
            {
                int index = parentList.IndexOf(subRelated);
                if (subs.Length > index)
                {
                    subs[index].AddRelatedMember(subRelated);
                }
            }
        }

        /// <summary>
        /// Additions are paired by index, while each removed partner element is tried against every
        /// own element without any index lookup.
        /// </summary>
        private void RelatedMember_MemberContentChanged(object? sender, ContentChangedEventArgs e)
        {
            if (sender is ModuleMember moduleMember)
            {
                this.AddNewRelatedSubToSub(moduleMember, e.Added.OfType<ModuleMember>());

                var removed = (from a in e.Removed.OfType<ModuleMember>()
                               from sub in this.SubMember.OfType<ModuleMember>()
                               select (sub, a))
                    .ToArray();

                foreach ((ModuleMember sub, ModuleMember relatedRemoved) in removed)
                {     
                    sub.TryRemoveRelatedMember(relatedRemoved);
                }
            }
        }
        protected override void RemovedEffectedByItem(ModuleMember moduleMember)
        {
            base.RemovedEffectedByItem(moduleMember);
            // Only array parameters were subscribed in AddEffectedByToSubs, so only they are
            // unsubscribed here.
            if (moduleMember is ModuleParameter param && param is IArrayModuleMember)
            {
                param.ContentChanged -= this.EffectedByItem_MemberContentChanged;
                this.RemoveEffectedByArrayFromSub(param);
            }
            else
            {
                this.RemoveEffectedByFromSub(moduleMember);
            }
        }
        private void RemoveEffectedByArrayFromSub(ModuleParameter moduleParameter)
        {
            foreach (var sub in this.SubMember.OfType<ModuleParameter>())
            {
                foreach (var subRelated in moduleParameter.SubMember.OfType<ModuleParameter>())
                {
                    sub.RemoveEffectedByItem(subRelated);
                }
            }
        }

        private void RemoveEffectedByFromSub(ModuleMember moduleMember)
        {
            foreach (var sub in this.SubMember.OfType<ModuleParameter>())
            {
                sub.RemoveEffectedByItem(moduleMember);
            }
        }
        protected override void AddedEffectedByItem(ModuleMember moduleMember)
        {
            base.AddedEffectedByItem(moduleMember);
            this.AddEffectedByToSubs(moduleMember);
        }

        /// <summary>
        /// ModuleParameterArrayDynamic calls this directly and skips base.AddedEffectedByItem. An
        /// array parameter partner is paired by index and watched for content changes, and anything
        /// else goes to every parameter element.
        /// </summary>
        private protected virtual void AddEffectedByToSubs(ModuleMember moduleMember)
        {
            if (moduleMember is ModuleParameter param && param is IArrayModuleMember)
            {
                param.ContentChanged += this.EffectedByItem_MemberContentChanged;
                this.AddEffectedByArrayToSub(param);
            }
            else
            {
                this.AddEffectedByMemberToSub(moduleMember);
            }
        }
        /// <summary>
        /// Same index pairing as AddRelatedArrayToSub, restricted to parameter elements.
        /// </summary>
        private void AddEffectedByArrayToSub(ModuleParameter moduleParameter)
        {
            var thisSubs = this.SubMember.OfType<ModuleParameter>().ToArray();
            var relSubs = moduleParameter.SubMember.OfType<ModuleParameter>().ToArray();
            for (int i = 0; i < thisSubs.Length; i++)
            {
                if (i >= relSubs.Length) break;

                thisSubs[i].AddEffectedByItem(relSubs[i]);
            }
        }

        private void AddEffectedByMemberToSub(ModuleMember moduleMember)
        {
            foreach (var sub in this.SubMember.OfType<ModuleParameter>())
            {
                sub.AddEffectedByItem(moduleMember);
            }
        }

        /// <summary>
        /// Counterpart of AddRelatedMemberToNewSub for effected-by items, without skipping any
        /// item.
        /// </summary>
        private void AddEffectedByItemToNewSub(ModuleParameter added)
        {
            var parentList = this.SubMember.OfType<ModuleParameter>().ToList();
            int index = parentList.IndexOf(added);

            foreach (var related in this.EffectedByItem)
            {
                if (related is ModuleParameter relatedParam && relatedParam is IArrayModuleMember)
                {
                    var subRelateds = relatedParam.SubMember.OfType<ModuleParameter>().ToArray();
                    if (subRelateds.Length > index)
                    {
                        added.AddEffectedByItem(subRelateds[index]);
                    }
                }
                else
                {
                    added.AddEffectedByItem(related);
                }
            }
        }

        /// <summary>
        /// Links each new partner element to the own parameter element at its position in the
        /// partner's list, if one exists.
        /// </summary>
        private void AddNewEffectedSubToSub(ModuleParameter parent, IEnumerable<ModuleParameter> addedSubEffected)
        {
            var subs = this.SubMember.OfType<ModuleParameter>().ToArray();
            var parentList = parent.SubMember.OfType<ModuleParameter>().ToList();
            foreach (var subEffected in addedSubEffected)
            {
                int index = parentList.IndexOf(subEffected);
                if (subs.Length > index)
                {
                    subs[index].AddEffectedByItem(subEffected);
                }
            }
        }

        /// <summary>
        /// Same handling as RelatedMember_MemberContentChanged, applied to effected-by items.
        /// </summary>
        private void EffectedByItem_MemberContentChanged(object? sender, ContentChangedEventArgs e)
        {
            if (sender is ModuleParameter moduleParameter)
            {
                this.AddNewEffectedSubToSub(moduleParameter, e.Added.OfType<ModuleParameter>());

                var removed =
                        (from a in e.Removed.OfType<ModuleParameter>()
                         from sub in this.SubMember.OfType<ModuleParameter>()
                         select (sub, a))
                    .ToArray();

                foreach ((ModuleParameter sub, ModuleParameter relatedRemoved) in removed)
                {
                    sub.RemoveEffectedByItem(relatedRemoved);
                }
            }
        }

        /// <summary>
        /// Ignores args and sends the array symbol's whole current value data. The value is
        /// disposed after the event.
        /// </summary>
        public override void WriteValueToServer(ObjectParameterValueEventArgs args)
        {
            using (var value = this.Symbol.GetValue(this.SymValType))
            {
                this.RaiseWriteValueToServer(value.Data);
            }
        }

        /// <summary>
        /// Ignores which member changed and raises a single update for the array.
        /// </summary>
        public override void UpdateValueFromServer(ModuleMember member)
        {
            this.RaiseUpdateValueFromServer();
        }

        /// <summary>
        /// A parameter element gets both relations, while a member that is not a parameter gets
        /// only related members.
        /// </summary>
        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);
            if (added is ModuleMember addedMember)
            {
                this.AddRelatedMemberToNewSub(addedMember);
            }
            if (added is ModuleParameter addedParam)
            {
                this.AddEffectedByItemToNewSub(addedParam);
            }
        }

        protected override void OnMemberRemoved(IEngineMember removed)
        {
            // Removed elements drop every relation, including those gained through the array.
            base.OnMemberRemoved(removed);
            if (removed is ModuleMember removedMember)
            {
                removedMember.ClearRelatedMember();
            }
            if (removed is ModuleParameter removedParam)
            {
                removedParam.ClearEffectedByItem();
            }
        }


        private protected override void OnUseInWorkbenchChanged()
        {
            // Pushes the array's own stored flag, not the combined getter, to every parameter
            // element before the base notification.
            foreach (var sub in this.SubMember.OfType<ModuleParameter>())
            {
                sub.UseInWorkbench = base.UseInWorkbench;
            }
            base.OnUseInWorkbenchChanged();
        }
    }
}
