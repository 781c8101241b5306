/*
 * Extends IMember with a bit-offset setter and a TypeInfo accessor.
 */
using System.Net.NetworkInformation;




namespace TwinCAT.Utilities.DataTypes
{
    public interface IMemberType : TwinCAT.TypeSystem.IMember
    {
        public void SetBitOffset(int bitSize);

        public TypeInfo DataTypeInfo { get;  }
    }
}
