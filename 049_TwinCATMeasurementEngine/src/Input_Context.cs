/*
 * An input of a data context that stands for a linked source symbol and has no readable value of
 * its own. Its namespace is the owning context's name, prefixed by the root input's namespace or
 * name when it is not the root, and it is rebuilt on external refresh. It builds the server symbol
 * that describes its slot in a mapping area. Under oversampling that symbol uses the base input's
 * size and type, and the index offset depends on whether the type has dynamic size.
 */
using System;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Models a target symbol connection
    /// </summary>
    internal class Input_Context : Input_Base<DataContext>, IInput_Context
    {

        internal Input_Context(Environment env, ILinkableSource srcInput, DataContext context)
            : base(env, srcInput, context)
        { }


        public override object ReadValue()
        {
            return "not readable";
        }

        private protected override void OnExternalRefresh()
        {
            base.OnExternalRefresh();
            CreateNamespace();
        }

        /// <summary>
        /// Example: context "Ctx", root namespace "Src" and symbol "Var" give FullName
        /// "Src.Ctx.Var".
        /// </summary>
        private protected override void CreateNamespace()
        {
            this.Namespace = Container?.Name;

            if (!IsRootInput)
                if (RootInput is IInputBase rootBase)
                    this.Namespace = rootBase.Namespace + "." + this.Namespace;
                else
                    this.Namespace =  RootInput.Name + "." + this.Namespace;


            this.FullName = this.Namespace + "." + this.SymbolName;
        }

        public override string Status  => this.Container.Status;

        /// <summary>
        /// Resolves through the owning context to its container, so an input of a sub-context
        /// reports the container, not the sub-context.
        /// </summary>
        public ContextContainer DataContext => this.Container.ContextContainer;

        IDataContext IInput_Context.DataContext => DataContext;

        public DataSamplingType SamplingType => DataContext.SamplingRate.Type;
        

        internal void Move(DataContext target)
        {
            base.Move(target);
        }

        /// <summary>
        /// Removable when unlinked, or when every linked input is an IInputBase that is itself
        /// removable; any other kind of linked input blocks removal.
        /// </summary>
        public override bool IsRemoveable
        {
            get
            {
                if (!IsLinked)
                    return true;
                if (LinkedInputsContent.SubMember.Any(x => !(x is IInputBase)))
                    return false;
                return LinkedInputsContent.SubMember.OfType<IInputBase>().All(inp => inp.IsRemoveable);
            }
        }

        /// <summary>
        /// IndexGroup is the Id of the container the input resolves to. Properties come from the
        /// external source's symbol, or are an empty collection when that is absent.
        /// </summary>
        public TwinCAT.Measurement.Server.Client.Symbol CreateSourceSymbol(InputMappingAreaSize areaSize)
        {

            return new TwinCAT.Measurement.Server.Client.Symbol
            {
                Name = this.SymbolName,
                Size = DataContext.SamplingRate.Type != DataSamplingType.Oversampling ? (uint)this.ByteSize : (uint)BaseInput.ByteSize,
                TypeName = DataContext.SamplingRate.Type != DataSamplingType.Oversampling ? this.TypeName : BaseInput.TypeName,
                Comment = this.Comment,
                IndexGroup = DataContext.Id,
                IndexOffset = GetIndexOffset(areaSize),

                Properties = (this.SourceInput as IInputExternalSource)?.Symbol?.Properties ?? new PayloadCollection<TwinCAT.Measurement.Server.Client.Property>()
            };
        }

        internal bool IsDynamicSize => EAlyDataTypeConverter.IsDynamicSizeInputType(TypeName);

        /// <summary>
        /// Dynamic-size types reserve through AppendIdxOffset(6, 8), and fixed-size ones through
        /// AppendIdxOffset(2, ByteSize).
        /// </summary>
        private uint GetIndexOffset(InputMappingAreaSize areaSize)
        {
            if (this.IsDynamicSize)
                return areaSize.AppendIdxOffset(6, 8);
            return areaSize.AppendIdxOffset(2, (uint)ByteSize);
        }



    }
}
