/*
 * Sorts module members into groups. Each grouping member is put into the first existing group that
 * accepts it, or else into a new group named after it. Members that are already groups are
 * appended as they are.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    internal class MemberGroupCollection : List<IModuleMemberGroupInternal>
    {
        public void AddGroupMember(IModuleMember member)
        {
            foreach (var item in member.GetGroupingMember())
            {
                AddToOrCreateGroup(item);
            }
        }

        public void AddToOrCreateGroup(IModuleMember member)
        {
            if(member is IModuleMemberGroupInternal group)
            {
                Add(group);
                return;
            }

            var added = false;
            // The first accepting group wins, so the order in which groups were added decides
            // placement.
            foreach (var item in this)
            {
                if( item.TryAddToGroup(member))
                {
                    added = true;
                    break;
                }
            }

            if( !added )
            {
                var newGroup = new ModuleMemberGroup(member.Name);
                newGroup.Add(member);
                Add(newGroup);
            }
        }
    }
}
