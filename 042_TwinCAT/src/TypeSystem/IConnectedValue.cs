using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A value that stays linked to its controller symbol, so it can be read and written again
    /// through the same object.
    /// </summary>
    public interface IConnectedValue : IValue
    {
        #region Live update


        /// <summary>
        /// Gets the update mode.
        /// </summary>
        /// <value>
        /// The update mode.
        /// </value>
        ValueUpdateMode UpdateMode { get; }

        /// <summary>
        /// Writes the value.
        /// </summary>
        void Write();

        /// <summary>
        /// Writes the value.
        /// </summary>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        Task<ResultWriteAccess> WriteAsync(System.Threading.CancellationToken cancel);

        /// <summary>
        /// Reads the value.
        /// </summary>
        void Read();

        /// <summary>
        /// Reads the value.
        /// </summary>
        Task<ResultAccess> ReadAsync(System.Threading.CancellationToken cancel);

        #endregion

        #region System.Type


        /// <summary>
        /// Resolves the value to a CLR value of the best matching type
        /// </summary>
        /// <param name="resolveEnumToPrimitive">specifies if an enum value should be resolved to the enum underlying primitive type</param>
        /// <returns>The value</returns>
        /// <exception cref="TypeResolveException"> if there is no conversion to a simple CLR value</exception>
        object ResolveValue(bool resolveEnumToPrimitive);

        /// <summary>
        /// Tries the resolve a value into a CLR value of the best matching type
        /// </summary>
        /// <param name="resolveEnumToPrimitive">specifies if an enum value should be converted into the its underlying primitive type</param>
        /// <param name="value">if the result is successful, contains the resolved value. Otherwise null</param>
        /// <returns></returns>
        bool TryResolveValue(bool resolveEnumToPrimitive, [NotNullWhen(true)] out object value);

        #endregion
    }
}
