/*
 * Ties a member to its enclosing Symbol-derived struct T, its member type M and its index within
 * that struct.
 */
using System.Security.AccessControl;
using System.Net.NetworkInformation;




namespace TwinCAT.Utilities.DataTypes
{
    public interface IMemberInstance<T,M> : IMemberInstance
        where T : Symbol
        where M : InstanceBase, TwinCAT.TypeSystem.IMember

    {
        public T Struct { get; }

        public M MemberType { get; }

        public int  MemberIndex { get; }
    }
}
