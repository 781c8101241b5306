/*
 * Represents a symbol of a struct type whose members become sub symbols on first use. Each member
 * sits at the struct's index offset plus the member's byte offset, with the path
 * "instance.member". RPC method information is passed through from the struct type. Every invoke
 * method throws NotSupportedException instead of calling anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;
using TwinCAT.ValueAccess;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of a struct type; its members are its sub symbols ("path.member").
    /// RPC methods of the type are not invoked through the instance.
    /// </summary>
    public class StructInstance : Symbol, IStructInstance
    {
        public StructInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IStructType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        public StructInstance(string instanceName, IStructType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal StructInstance(string instanceName, string instancePath, IStructType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }

        private IStructType StructType => (IStructType)DataType;

        public ISymbolCollection<ISymbol> MemberInstances => SubSymbols;

        public bool HasRpcMethods => StructType.HasRpcMethods;

        public IRpcMethodCollection RpcMethods => StructType.RpcMethods;

        protected override SymbolCollection OnCreateSubSymbols()
        {
            var members = new SymbolCollection(InstanceCollectionMode.Names);
            foreach (var member in StructType.AllMembers)
            {
                // CreateSubSymbol picks the instance class from each member's data type, so nested
                // structs and arrays expand lazily in turn. A member at byte offset 4 of a symbol
                // at offset 0x100 gets offset 0x104.
                members.Add(CreateSubSymbol(member.InstanceName, InstancePath + "." + member.InstanceName, member.DataType, this, member.ByteOffset));
            }
            return members;
        }

        /// <summary>
        /// Creates a new exception for each throw, so each call gets its own stack trace.
        /// </summary>
        private static NotSupportedException RpcNotSupported() => new NotSupportedException("RPC methods are not invoked through the instances of this type system.");

        public object InvokeRpcMethod(string methodName, object[]? inParameters) => throw RpcNotSupported();

        public object InvokeRpcMethod(string methodName, object?[]? inParameters, out object[]? outParameters) => throw RpcNotSupported();

        /// <summary>
        /// The Try variants throw too, instead of returning an error code.
        /// </summary>
        public int TryInvokeRpcMethod(string methodName, object?[]? inParameters, out object retValue) => throw RpcNotSupported();

        public int TryInvokeRpcMethod(string methodName, object?[]? inParameters, out object[]? outParameters, out object retValue) => throw RpcNotSupported();

        /// <summary>
        /// Throws synchronously at the call instead of returning a faulted task.
        /// </summary>
        public Task<ResultRpcMethodAccess> InvokeRpcMethodAsync(string methodName, object?[]? inParameters, CancellationToken cancel) => throw RpcNotSupported();
    }
}
