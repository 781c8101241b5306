/*
 * Presents a ResultHandler as a root input. It names itself under its container and borrows the
 * ADS address and type of the source input's acquisition symbol under its own full name. It adds
 * itself to a data context or to the container's normal context, and refuses oversampling contexts
 * with an exception.
 */
using System;


namespace TwinCAT.Measurement.Engine
{
    internal class Input_ResultHandler : Input_Base<ResultHandler>, IInputResultHandler
    {
        #region Constructor

        internal Input_ResultHandler(Environment env, IDataPointerSource_Internal sourceInput, ResultHandler resultHandler) : base(env, string.Empty, resultHandler)
        {
            // The base gets an empty name, so this prefix goes in front of whatever Name the base
            // set.
            this.Name = "ResultHandler." + this.Name;
            this.SourceInput = sourceInput;
        }



        #endregion

        public string CustomSymbolName => this.SymbolName;

        #region Over..

        public override string Status => Container.Status;

        private protected override void CreateNamespace()
        {
            Namespace = Container?.Name;
            if (this.IsMapped && !this.IsRootInput)
            {
                if (this.RootInput is IInputBase rInput)
                {
                    Namespace = rInput.Namespace + "." + Namespace;
                }
                else
                {
                    Namespace = this.RootInput.SymbolName + "." + Namespace;
                }
            }
            // Example: a container named "RH1" and Name "ResultHandler.X" give FullName
            // "RH1.ResultHandler.X", which SymbolName and CustomSymbolName also return.
            FullName = Namespace + "." + Name;
        }

        public override object ReadValue()
        {
            return BaseInput.ReadValue();
        }


        #endregion

        public override bool IsRootInput => true;

        public IExternalSource Source  => null;

        public override string SymbolName => this.FullName;

        #region Config

        /// <summary>
        /// Returns null when SourceInput is null or has no Acquisition. Otherwise it returns a new
        /// symbol carrying FullName and the acquisition's index group, offset, size, comment and
        /// type.
        /// </summary>
        public Server.Client.Symbol CreateConfigSymbol()
        {
            Server.Client.Symbol sink = (this.SourceInput as IDataPointerSource_Internal)?.Acquisition;
            if (sink == null) return null;

            return new Server.Client.Symbol
            {
                Name = FullName,
                IndexGroup = sink.IndexGroup,
                IndexOffset = sink.IndexOffset,
                Size = sink.Size,
                Comment = sink.Comment,
                TypeName = sink.TypeName,
                TypeGuid = sink.TypeGuid
            };
        }
        /// <summary>
        /// Builds a fresh symbol on every read.
        /// </summary>
        public Server.Client.Symbol Symbol => CreateConfigSymbol();

        #endregion

        public Input_Context AddToDataContext(ContextContainer dataContext)
        {
            if (dataContext == null) return null;

            return dataContext.AddInput(this);
        }

        /// <summary>
        /// An argument that is not a ContextContainer becomes null here, so the call returns null.
        /// </summary>
        IInput_Context IInputExternalSource.AddToDataContext(IDataContext dataContext)
        {
            return this.AddToDataContext(dataContext as ContextContainer);
        }

        public IInput_Context AddToNormalContext()
        {
            return this.Container.AddInput(this);
        }

        public IInput_Context AddToOversamplingContext()
        {
            throw new EngineException("Oversampling for ResultHandler inputs is currently not supported.");
        }
    }
}
