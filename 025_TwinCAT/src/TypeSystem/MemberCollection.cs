using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The members of a struct type.
    /// </summary>
    public class MemberCollection : InstanceCollection<IMember>, IMemberCollection
    {
        public MemberCollection() : base(InstanceCollectionMode.Names)
        {
        }

        public bool TryGetMember(string memberName, [NotNullWhen(true)] out IMember? symbol) => TryGetInstance(memberName, out symbol);

        /// <summary>The byte size the members span (end of the last member).</summary>
        public int CalcSize() => this.Count == 0 ? 0 : this.Max(m => m.ByteOffset + m.ByteSize);

        public IInstanceCollection<IMember> Statics => new InstanceCollection<IMember>(this.Where(m => m.IsStatic), InstanceCollectionMode.Names);

        public IInstanceCollection<IMember> Instances => new InstanceCollection<IMember>(this.Where(m => !m.IsStatic), InstanceCollectionMode.Names);
    }
}
