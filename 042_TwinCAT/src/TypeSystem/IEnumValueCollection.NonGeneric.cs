using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The values of an enum type.
    /// </summary>
    public interface IEnumValueCollection : IEnumValueCollection<IEnumValue, IConvertible>
    {
    }
}
