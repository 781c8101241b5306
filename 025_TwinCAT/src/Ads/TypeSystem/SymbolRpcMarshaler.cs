/*
 * Converts the bytes of an RPC call to and from managed values for a method described by
 * IRpcMethod. Each parameter's type name is resolved through the resolver, and each value is
 * converted by a SymbolicAnyTypeMarshaler. Input parameters go into a values array indexed like
 * method.Parameters, and output parameters are later read from that same array, so one array has
 * to be kept across a call. GetOutMarshallingSize adds up the return value size and the output
 * sizes, matching the layout the two Marshal methods write.
 */
using System;
using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Marshals the parameters and the return value of RPC method calls; parameter types are resolved by name.
    /// </summary>
    public class SymbolRpcMarshaler
    {
        private readonly IDataTypeResolver _resolver;
        /// <summary>
        /// Built from the constructor's encoding, which is used for string types that carry no
        /// encoding of their own.
        /// </summary>
        private readonly SymbolicAnyTypeMarshaler _values;

        public SymbolRpcMarshaler(IDataTypeResolver resolver, Encoding encoding)
        {
            _resolver = resolver;
            _values = new SymbolicAnyTypeMarshaler(encoding);
        }

        /// <summary>Reads the input parameters (in declaration order) into <paramref name="allValues"/>; returns the bytes read.</summary>
        public int UnmarshalInParameters(IRpcMethod method, ReadOnlySpan<byte> data, object?[] allValues)
        {
            int offset = 0;
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                var parameter = method.Parameters[i];
                if (!parameter.IsInput)
                {
                    continue;
                }
                if (_resolver.TryResolveType(parameter.TypeName, out var type))
                {
                    // A resolved parameter advances the offset by its type's ByteSize. An
                    // unresolved one is not read, but its declared Size is still skipped so later
                    // inputs stay aligned. For example, inputs of 2 and 4 bytes where the first is
                    // unresolved give values at offset 2 and a return of 6.
                    allValues[i] = _values.Unmarshal(type, data.Slice(offset, type.ByteSize), null);
                    offset += type.ByteSize;
                }
                else
                {
                    offset += parameter.Size;
                }
            }
            return offset;
        }

        /// <summary>Bytes the answer takes: the return value followed by the output parameters.</summary>
        public int GetOutMarshallingSize(IRpcMethod method, AnyTypeSpecifier[]? outSpecifiers, AnyTypeSpecifier? returnSpecifier, object?[] allValues)
        {
            // Example: a 4 byte return value plus outputs of 2 and 8 bytes gives 14. The specifier
            // arguments and the values are not consulted.
            int size = method.ReturnTypeSize;
            foreach (var parameter in method.Parameters)
            {
                if (parameter.IsOutput)
                {
                    size += parameter.Size;
                }
            }
            return size;
        }

        public int MarshalReturnValue(IRpcMethod method, AnyTypeSpecifier? returnSpecifier, object? returnValue, Span<byte> destination)
        {
            if (_resolver.TryResolveType(method.ReturnType, out var type))
            {
                // If the return type cannot be resolved, the destination bytes are left as they
                // are, but ReturnTypeSize is still reported so the caller's offset moves on.
                _values.TryMarshal(type, returnValue, destination.Slice(0, type.ByteSize));
            }
            return method.ReturnTypeSize;
        }

        public int MarshalOutParameters(IRpcMethod method, object?[] allValues, AnyTypeSpecifier[]? outSpecifiers, Span<byte> destination)
        {
            int offset = 0;
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                var parameter = method.Parameters[i];
                if (!parameter.IsOutput)
                {
                    continue;
                }
                if (_resolver.TryResolveType(parameter.TypeName, out var type))
                {
                    // TryMarshal clears its slice before writing, so a value that cannot be
                    // converted shows up as zeros or as a partly written slice.
                    _values.TryMarshal(type, allValues[i], destination.Slice(offset, type.ByteSize));
                }
                // Always advances by the declared parameter Size, whether or not the type
                // resolved.
                offset += parameter.Size;
            }
            return offset;
        }
    }
}
