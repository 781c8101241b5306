using System.Dynamic;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a dynamic value of the <see cref="DynamicSymbol"/> object
    /// </summary>
    public interface IDynamicValue: IValue, IStructValue, IArrayValue, IDynamicMetaObjectProvider
    {
        /// <summary>
        /// Gets the <see cref="IAccessorValueFactory"/>
        /// </summary>
        IAccessorValueFactory ValueFactory { get; }

        /// <summary>
        /// Gets the parent value
        /// </summary>
        IDynamicValue ParentValue { get; }
    }
}
