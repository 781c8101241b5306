/*
 * Represents an output whose elements are themselves outputs, with one zero-based dimension of
 * NumSubSymbols. Related members are mirrored onto the elements. A related array member is paired
 * element by element by index, and any other related member is given to every element. It
 * subscribes to related arrays' ContentChanged to keep those pairings current as their elements
 * come and go. New elements inherit related members and the array's oversampling flag, and removed
 * elements lose both.
 */
namespace TwinCAT.Measurement.Engine
{
    using System.Collections.Generic;
    using System.Linq;

    using Privalix.TwinCAT.TypeSystem;

    internal class ModuleOutputArray : ModuleOutput,
        IModuleOutputArray
    {


        internal ModuleOutputArray(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol)
            : base(init, dynamicSymbol)
        {
            // A default color is applied only when none was set.
            if (string.IsNullOrEmpty(DisplayColor))
            {
                DisplayColor = "LightBlue";
            }
        }

        internal ModuleOutputArray(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {
            if (string.IsNullOrEmpty(DisplayColor))
            {
                DisplayColor = "LightBlue";
            }
        }

        /// <summary>
        /// A new single-dimension array is built on each access.
        /// </summary>
        public virtual DimensionInfo[] Dimensions => new DimensionInfo[]
        {
                new DimensionInfo(){ Lower = 0, Size = (uint)NumSubSymbols },
        };

        public override bool UseInWorkbench
        {
            get
            {
                // The array counts as used in the workbench if it or any element is used.
                return base.UseInWorkbench || AnySubUseInWorkbench;
            }
            internal set
            {
                base.UseInWorkbench = value;
            }
        }

        protected override void OversamplingParameterValueChanged()
        {
            base.OversamplingParameterValueChanged();
            // Each element follows the array's oversampling flag.
            foreach (ModuleOutput output in SubMember.OfType<ModuleOutput>())
            {
                output.OversamplingParameterValue = OversamplingParameterValue;
            }
        }

        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            if (moduleMember is IArrayModuleMember)
            {
                // Stops listening to the related array before its elements are detached from this
                // array's elements.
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
            // Every element of the related array is tried against every own element, not only the
            // one at the same index.
            foreach (ModuleMember sub in SubMember.OfType<ModuleMember>())
            {
                foreach (ModuleMember subsub in moduleMember.SubMember.OfType<ModuleMember>())
                {
                    sub.TryRemoveRelatedMember(subsub);
                }
            }
        }

        private void RemoveRelatedFromSub(ModuleMember moduleMember)
        {
            foreach (ModuleMember sub in SubMember.OfType<ModuleMember>())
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
            ModuleMember[] ownSub = SubMember.OfType<ModuleMember>().ToArray();
            ModuleMember[] otherSub = moduleMember.SubMember.OfType<ModuleMember>().ToArray();
            // Pairs elements by position up to the shorter length, e.g. 5 own and 3 other elements
            // pair indexes 0 to 2.
            for (int i = 0; i < ownSub.Length; i++)
            {
                if (i >= otherSub.Length)
                    break;
                ownSub[i].AddRelatedMember(otherSub[i]);
            }
        }

        private void AddRelatedToSub(ModuleMember moduleMember)
        {
            foreach (ModuleMember sub in SubMember.OfType<ModuleMember>())
            {
                sub.AddRelatedMember(moduleMember);
            }
        }

        private void AddRelatedMemberToNewSub(ModuleMember added)
        {
            // The new element's position selects the matching element of each related array;
            // arrays too short for that index are skipped.
            int index = SubMember.OfType<ModuleMember>().ToList().IndexOf(added);
            foreach (ModuleMember member in RelatedMember.OfType<ModuleMember>())
            {
                if (member is IArrayModuleMember)
                {
                    ModuleMember[] subItems = member.SubMember.OfType<ModuleMember>().ToArray();
                    if (subItems.Length > index)
                    {
                        added.AddRelatedMember(subItems[index]);
                    }
                }
                else
                {
                    added.AddRelatedMember(member);
                }
            }
        }

        private void AddNewRelatedSubToSub(ModuleMember parent, IEnumerable<ModuleMember> addedSubRelated)
        {
            var ownSub = SubMember.OfType<ModuleMember>().ToArray();
            var parentRelated = parent.SubMember.OfType<ModuleMember>().ToList();
            foreach (var item in addedSubRelated)
            {
                // Additions are placed at the same index they have in the related array.
                var index = parentRelated.IndexOf(item);
                if (ownSub.Length > index)
                {
                    ownSub[index].AddRelatedMember(item);
                }
            }
        }

        private void RelatedMember_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            if (sender is ModuleMember relMem)
            {
                // New related elements are paired first; removed ones are then detached from every
                // own element.
                AddNewRelatedSubToSub(relMem, e.Added.OfType<ModuleMember>());

                foreach (ModuleMember removedItem in e.Removed.OfType<ModuleMember>())
                {
                    foreach (ModuleMember sub in SubMember.OfType<ModuleMember>())
                    {
                        sub.TryRemoveRelatedMember(removedItem);
                    }
                }
            }
        }

        public override uint[] LookupDimSizes()
        {
            // Sizes come from Dimensions, not from the type system lookup of the base.
            return Dimensions.Select(d => d.Size).ToArray();
        }

        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);
            if (added is ModuleOutput output)
            {
                // Related members are assigned before the oversampling flag is copied to the new
                // element.
                AddRelatedMemberToNewSub(output);
                output.OversamplingParameterValue = OversamplingParameterValue;
            }
        }

        protected override void OnMemberRemoved(IEngineMember removed)
        {
            base.OnMemberRemoved(removed);
            if (removed is ModuleOutput output)
            {
                // A removed element drops all related members and its oversampling flag is reset
                // to false.
                output.ClearRelatedMember();
                output.OversamplingParameterValue = false;
            }
        }

    }
}
