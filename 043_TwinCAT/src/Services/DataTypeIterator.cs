/*
 * Lists every data type of a symbol provider by walking each of its namespaces in turn and lazily
 * yielding that namespace's data types.
 */
using System.Collections.Generic;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Services
{
    public class DataTypeIterator : IEnumerable<IDataType>
    {
        private ISymbolProvider provider;

        public DataTypeIterator(ISymbolProvider provider)
        {
            this.provider = provider;
        }

        public IEnumerator<IDataType> GetEnumerator()
        {
            // Nothing runs until the first MoveNext, so each enumeration reads the provider's
            // current namespaces; the casts throw InvalidCastException if a collection lacks these
            // generic interfaces.
            foreach (INamespace<IDataType> ns in (IEnumerable<INamespace<IDataType>>)provider.Namespaces)
            {
                foreach (IDataType type in (IEnumerable<IDataType>)ns.DataTypes)
                {
                    yield return type;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
