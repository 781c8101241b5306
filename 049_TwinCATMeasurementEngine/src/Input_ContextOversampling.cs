/*
 * Data-context input that presents a source input as oversampled. On each external refresh it
 * registers itself with the source input again. When mapped, it divides the byte size by the
 * sampling factor. It appends "[xN]" to the symbol name and reports itself as a scalar whose type
 * is the base type of the source array.
 */
using System;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Server.Client;
namespace TwinCAT.Measurement.Engine
{
    internal class Input_ContextOversampling : Input_Context
    {
        internal Input_ContextOversampling(Environment env, ILinkableSource srcInput, DataContext context) : base(env, srcInput, context)
        {
            SourceInput = srcInput;
        }

        #region local fields
        long _ByteSize;
        string _SymbolName;

        ITcType _SymbolType;
        #endregion

        private protected override void OnExternalRefresh()
        {
            SourceInput?.RegisterLinkedInput(this);

            // Example: a mapped input with a base ByteSize of 32 and a sampling factor of 4 gives
            // 8. An unmapped input keeps 32.
            _ByteSize = IsMapped ? base.ByteSize / DataSampling.Factor : base.ByteSize;
            _SymbolName = IsMapped ? (BaseInput.SymbolName ?? "") : (base.SymbolName ?? "");
            _SymbolName += $"[x{DataSampling.Factor}]";

            NumSubSymbols = 0;
            IsArray = false;
            ArrayLength = null;
            CreateNamespace();
        }

        internal DataSampling DataSampling => Container.SamplingRate;

        public override string TypeName => base.BaseTypeName;

        public override long ByteSize => _ByteSize;
        public override string SymbolName => _SymbolName;

        /// <summary>
        /// Resolved on first access and then cached, so later changes to the base symbol type are
        /// not reflected here.
        /// </summary>
        public override ITcType SymbolType { get
            {
                if (_SymbolType is null)
                {
                    _SymbolType = Env.TypeSystemHelper.ResolveArrayBaseType(base.SymbolType);
                }
                return _SymbolType;
            } 
        }
        public override Guid TypeGuid => SymbolType.Guid;
    }
}
