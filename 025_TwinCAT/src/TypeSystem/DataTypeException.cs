using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A data type is missing or cannot be used.
    /// </summary>
    [Serializable]
    public class DataTypeException : SymbolException
    {
        public DataTypeException(string message, string typeName) : base(message)
        {
            TypeName = typeName;
        }

        public string TypeName { get; }
    }
}
