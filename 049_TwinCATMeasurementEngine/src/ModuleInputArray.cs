/*
 * Extends the input to an array whose ModuleInput elements take over its negation parameter and
 * related members. When the negation parameter is itself a ModuleParameterArray, element i gets
 * parameter entry i; otherwise every element shares the single parameter. Related members are
 * spread the same way: an array-shaped related member is paired element by element by index, while
 * a scalar one is added to every element. Content changes on the negation or related arrays, and
 * elements added to or removed from this array, re-run the pairing so the links stay in step.
 */
using Privalix.TwinCAT.TypeSystem;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// This class represents an input, which it can set, and it is an array.
    /// </summary>
    [Obsolete]
    internal class ModuleInputArray
        : ModuleInput, IModuleInputArray
    {
        internal ModuleInputArray(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {
        }

        /// <summary>
        /// Reports a single dimension with lower bound 0 and length NumSubSymbols; a new array is
        /// built on each read.
        /// </summary>
        public virtual DimensionInfo[] Dimensions
        {
            get
            {
                return new DimensionInfo[] 
                { 
                    new DimensionInfo()
                    {
                        Lower = 0,
                        Size = (uint)NumSubSymbols 
                    } 
                };
            }
        }

        /// <summary>
        /// The base removes the OnWriteValue handler; the ContentChanged handler is only attached
        /// for array parameters, so it is removed only in that case.
        /// </summary>
        protected override void OnBeforeNegationParameterChanged()
        {
            base.OnBeforeNegationParameterChanged();

            if (NegationParameter is ModuleParameterArray )
            {
                NegationParameter.ContentChanged -= NegationParameter_MemberContentChanged;
            }
        }

        /// <summary>
        /// The base call sets this array's own CanNegate and IsNegated; ContentChanged is hooked so
        /// entries added or removed later are handed out again.
        /// </summary>
        protected override void OnNegationParameterChanged()
        {
            base.OnNegationParameterChanged();

            if (NegationParameter is ModuleParameterArray)
            {
                NegationParameter.ContentChanged += NegationParameter_MemberContentChanged;
            }

            UpdateNegationParameter();
        }

        private void NegationParameter_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            UpdateNegationParameter();
        }

        /// <summary>
        /// Pairs by position: with 4 elements and 3 parameter entries, elements 0 to 2 get entries
        /// 0 to 2 and element 3 gets null, which clears its negation.
        /// </summary>
        private void UpdateNegationParameter()
        {
            ModuleParameterArray parameterArray = NegationParameter as ModuleParameterArray;
            if (parameterArray != null)
            {
                ModuleInput[] member = SubMember.OfType<ModuleInput>().ToArray();
                ModuleParameter[] parameters = parameterArray.SubMember.OfType<ModuleParameter>().ToArray();

                for (int i = 0; i < member.Length; i++)
                {
                    if (i < parameters.Length)
                    {
                        member[i].NegationParameter = parameters[i];
                    }
                    else
                    {
                        member[i].NegationParameter = null;
                    }
                }
            }
            else
            {
                // A scalar or null parameter is handed to every element unchanged, so all elements
                // share one negation setting.
                foreach (ModuleInput input in SubMember.OfType<ModuleInput>())
                {
                    input.NegationParameter = NegationParameter;
                }
            }
        }

        /// <summary>
        /// Removes the specified module member from the related container of this instance
        /// </summary>
        /// <param name="moduleMember">The module member to remove</param>
        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            // For an array-shaped member, the ContentChanged hook added in AddedRelatedMember is
            // removed, and each of its entries is removed from every element, not only from the
            // element at the same index.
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
            foreach (ModuleMember parent in SubMember.OfType<ModuleMember>())
            {
                foreach (ModuleMember member in moduleMember.SubMember.OfType<ModuleMember>())
                {
                    // TryRemoveRelatedMember is used because an element is not linked to every
                    // entry tried here.
                    parent.TryRemoveRelatedMember(member);
                }
            }
        }

        private void RemoveRelatedFromSub(ModuleMember moduleMember)
        {
            foreach (ModuleMember subArray in SubMember.OfType<ModuleMember>())
            {
                subArray.TryRemoveRelatedMember(moduleMember);
            }
        }

        /// <summary>
        /// Sets a related member (under certain circumstances)
        /// </summary>
        /// <param name="moduleMember"></param>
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
            var parents = SubMember.OfType<ModuleMember>().ToArray();
            var members = moduleMember.SubMember.OfType<ModuleMember>().ToArray();

            // Stops at the shorter list: with 5 elements and 3 related entries, elements 3 and 4
            // get no link from this related array.
            for (int i = 0; i < parents.Length; i++)
            {
                if (i >= members.Length)
                {
                    break;
                }

                parents[i].AddRelatedMember(members[i]);
            }
        }

        private void AddRelatedToSub(ModuleMember moduleMember)
        {
            foreach (ModuleMember subArray in SubMember.OfType<ModuleMember>())
            {
                subArray.AddRelatedMember(moduleMember);
            }
        }

        private void AddRelatedMemberToNewSub(ModuleMember added)
        {
            var addedSubs = SubMember.OfType<ModuleMember>().ToList();
            // The new element's index selects which entry of each related array it is linked to.
            int iIndex = addedSubs.IndexOf(added);

            foreach (ModuleMember related in RelatedMember.OfType<ModuleMember>())
            {
                if (related is IArrayModuleMember)
                {
                    ModuleMember[] relatedSubArray = related.SubMember.OfType<ModuleMember>().ToArray();
                    // A related array shorter than this one leaves the new element without a link
                    // from that array.
                    if (relatedSubArray.Length > iIndex)
                    {
                        added.AddRelatedMember(relatedSubArray[iIndex]);
                    }
                }
                else
                {
                    added.AddRelatedMember(related);
                }
            }
        }

        /// <summary>
        /// Each newly added entry is looked up by its index in the related array and linked to this
        /// array's element at that same index.
        /// </summary>
        private void AddNewRelatedSubToSub(ModuleMember parent, IEnumerable<ModuleMember> addedSubRelated)
        {
            var members = SubMember.OfType<ModuleMember>().ToArray();
            var parentMember = parent.SubMember.OfType<ModuleMember>().ToList();

            foreach (ModuleMember sub in addedSubRelated)
            {
                int iIndex = parentMember.IndexOf(sub);
                if (members.Length > iIndex)
                {
                    members[iIndex].AddRelatedMember(sub);
                }
            }
        }

        /// <summary>
        /// Keeps element links in step with a related array that grows or shrinks after it was
        /// linked.
        /// </summary>
        private void RelatedMember_MemberContentChanged(object sender, ContentChangedEventArgs e)
        {
            ModuleMember member = sender as ModuleMember;
            if (member != null)
            {
                AddNewRelatedSubToSub(member, e.Added.OfType<ModuleMember>());
                foreach (ModuleMember removed in e.Removed.OfType<ModuleMember>())
                {
                    foreach (ModuleMember subArray in SubMember.OfType<ModuleMember>())
                    {
                        subArray.TryRemoveRelatedMember(removed);
                    }
                }
            }
        }

        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);

            // A new element receives its negation parameter from the current distribution, then
            // its share of the related members.
            UpdateNegationParameter();

            ModuleMember addedMember = added as ModuleMember;
            if (addedMember != null)
            {
                AddRelatedMemberToNewSub(addedMember);
            }
        }

        /// <summary>
        /// Clears the negation parameter and the related members of the removed member
        /// </summary>
        protected override void OnMemberRemoved(IEngineMember removed)
        {
            // Detaching through the setter unhooks the element's handlers from the negation
            // parameter, and clearing related members drops the links this array gave it.
            base.OnMemberRemoved(removed);
            ModuleInput input = removed as ModuleInput;
            if (input != null)
            {
                input.NegationParameter = null;
            }

            ModuleMember member = removed as ModuleMember;
            if (member != null)
            {
                member.ClearRelatedMember();
            }
        }
    }
}
