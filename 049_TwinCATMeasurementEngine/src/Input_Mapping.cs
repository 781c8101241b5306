/*
 * Represents one input slot of an input mapping, linking it to a source input and describing it to
 * the runtime. Its Acquisition symbol uses the mapping id as index group and Namespace.Name.InputN
 * as name, and CreateSourceSymbol fills in the index offset. Swapping the source sets the data
 * context, which picks a sampling context from the ADS context handler and follows later
 * cycle-time changes. The oversampling mode comes from the linked module members. The engine
 * acquisition built from all of this is cached, and it is dropped whenever the offset, the type
 * data or the mode changes.
 */
namespace TwinCAT.Measurement.Engine
{
    using System.Linq;
    using Value;
    using Server = TwinCAT.Measurement.Server.Client;

    internal class Input_Mapping : Input_Base<InputMapping>, IInput_Mapping
    {
        /// <summary>
        /// Position of this input within the mapping, used as the InputN suffix of FullName.
        /// </summary>
        private readonly long _Index;
        private IDataContext _DataContext;
        /// <summary>
        /// Cached result of GetAcquisition. It is reset to null whenever a value it copies changes,
        /// so the next read of EngineAcquisition rebuilds it.
        /// </summary>
        private EngineAcquisition _EngineAcquisition;


        internal Input_Mapping(Environment env, InputMapping inputMapping, string name, long inputIndex, AdsContextHandler_Simple adsContextHandler) :
            base(env, name, inputMapping)
        {
            _Index = inputIndex;

            AdsContextHandler = adsContextHandler;

            // IndexGroup takes the mapping's Id, while IndexOffset keeps its default until
            // CreateSourceSymbol assigns one.
            Acquisition = new Server.Symbol
            {
                Name = FullName,
                Comment = Comment,
                IndexGroup = inputMapping.Id,
            };

            // Runs after Acquisition exists, so the computed FullName is also written into the
            // symbol.
            CreateNamespace();
        }

        public override string Status
        {
            get { return Container.Status; }
        }

        public IDataContext DataContext
        {
            get { return _DataContext; }
            private set
            {
                // The handler is removed from the old context before the context is replaced, and
                // OnDataContextChanged subscribes to the new one, so at most one subscription
                // exists at a time.
                if (_DataContext != value)
                {
                    if (_DataContext != null)
                        _DataContext.PropertyChanged -= DataContext_PropertyChanged;
                    _DataContext = value;
                    OnDataContextChanged();
                }
            }
        }

        private void OnDataContextChanged()
        {
            if (DataContext == null)
            {
                // Without a data context the input samples in the handler's base context.
                SamplingContext = AdsContextHandler.BaseContext;
            }
            else
            {
                DataContext.PropertyChanged += DataContext_PropertyChanged;
                // UpdateOrCreate receives the context id and its cycle time, so the call is
                // repeated whenever that cycle time changes.
                SamplingContext = AdsContextHandler.UpdateOrCreate(DataContext.Id, DataContext.CycleTime);
            }
        }

        private void DataContext_PropertyChanged(object sender, PropertyChangedArgs e)
        {
            if (e.PropertyName == nameof(DataContext.CycleTime))
                SamplingContext = AdsContextHandler.UpdateOrCreate(DataContext.Id, DataContext.CycleTime);
        }

        private protected override void CreateNamespace()
        {
            Namespace = Container.Name;
            // E.g. container "Pipe1", name "Temp" and index 3 give "Pipe1.Temp.Input3".
            FullName = $"{Namespace}.{Name}.Input{_Index}";
            if (Acquisition != null)
                Acquisition.Name = FullName;
        }

        private protected override void OnNameChanged()
        {
            base.OnNameChanged();
            // While Container is null the namespace is not rebuilt.
            if (Container != null)
            {
                CreateNamespace();
            }
        }


        private protected override void OnExternalRefresh()
        {
            base.OnExternalRefresh();
            if (BaseInput is IInput_Context input_base)
            {
                Acquisition.Comment = Comment;
                // For an oversampled source, size and type come from the source's base input;
                // otherwise they come from this input's own type.
                Acquisition.Size = input_base.SamplingType == DataSamplingType.Oversampling ? (uint)input_base.BaseInput.ByteSize : (uint)ByteSize;
                Acquisition.TypeName = input_base.SamplingType == DataSamplingType.Oversampling ? input_base.BaseInput.TypeName : TypeName;
                Acquisition.TypeGuid = TypeGuid;

                RefreshOversamplingMode();
                // The type data changed, so the cached acquisition is dropped.
                _EngineAcquisition = null;
            }
        }

        public Server.Symbol Acquisition { get; }

        public uint IndexGroup => Acquisition.IndexGroup;

        public uint IndexOffset => Acquisition.IndexOffset;

        /// <summary>
        /// Reading the value synchronously for UI thinks
        /// </summary>
        /// <returns></returns>
        public override object ReadValue()
        {
            // Instead of a value, marker strings are returned when the container is below PreOp,
            // when the type cannot be read, or when the size is uint.MaxValue, which marks a
            // pointer.
            if (Container.State < ObjectState.PreOp)
                return "empty";
            if (!CanReadType)
                return "no value type";
            if (ByteSize == uint.MaxValue)  //we can't read Type_ptr yet!
                return "ptr";

            byte[] readValue = null;
            try
            {
                // Reads ByteSize bytes of the container object at this input's index offset. A
                // short reply raises an EngineException, which the catch below does not handle, so
                // it reaches the caller.
                readValue = Env.RuntimeClient.ReadObjectParameter(Container.Id, Acquisition.IndexOffset, (int)ByteSize);
                if (readValue.Length < ByteSize)
                    throw new EngineException($"'ReadValue' faild on {Name}, {readValue.Length} of {ByteSize} Bytes received");
            }
            catch (Ads.AdsErrorException adsEx)
            {
                var engEx = new EngineException($"'ReadValue' failed on {Name} ({ adsEx.ErrorCode}): {adsEx.Message}");
                // ADS errors are reported through Errorhandler and return null instead of
                // throwing.
                Errorhandler(engEx);
                return null;
            }

            // Values longer than 256 bytes are not decoded, and a marker string is returned
            // instead.
            if (readValue.Length > 256)
                return "[Value to long]";

            return SymbolType.CreateValue(Env.Target, readValue).GetValueData();
        }

        public override void RegisterLinkedInput(ILinkableSink input)
        {
            RegisterLinkedInput_Base(input);

            // Only an array input takes its oversampling mode from the linked members, so only
            // then is the mode recomputed.
            if (IsArray)
                RefreshOversamplingMode();
        }

        private void RegisterLinkedInput_Base(ILinkableSink input)
        {
            base.RegisterLinkedInput(input);
        }

        public override void UnRegisterLinkedInput(ILinkableSink input)
        {
            UnRegisterLinkedInput_Base(input);
            if (IsArray)
                RefreshOversamplingMode();
        }

        private void UnRegisterLinkedInput_Base(ILinkableSink input)
        {
            base.UnRegisterLinkedInput(input);
        }

        protected void RefreshOversamplingMode()
        {
            // The mode is rebuilt from scratch. A linked oversampling-array member adds
            // ForcedOversampling and a plain array member adds NormalArray, so both flags can be
            // set together. An array with neither kind of member defaults to NormalArray, and a
            // non-array input ends with None.
            OversamplingMode before = OversamplingMode;
            OversamplingMode = OversamplingMode.None;
            if (IsArray)
            {
                foreach (var modMem in LinkedInputs.OfType<ModuleMember>())
                {
                    if (modMem.IsOversamplingArray)
                        OversamplingMode |= OversamplingMode.ForcedOversampling;
                    else if (modMem.IsArray)
                        OversamplingMode |= OversamplingMode.NormalArray;
                }

                if (OversamplingMode == OversamplingMode.None)
                    OversamplingMode = OversamplingMode.NormalArray;
            }

            // The cached acquisition is dropped only when the mode actually changed.
            if (OversamplingMode != before)
                _EngineAcquisition = null;
        }


        /// <summary>
        /// Swaps the current source used for this input.
        /// </summary>
        /// <param name="source">the input</param>
        /// <param name="context">Optional the context. This is needed when input is oversampled.</param>
        public void SwapSource(IExternalInput source, IDataContext context)
        {
            // The source is first added to the given data context. A source that is not an
            // IInputExternalSource gives a null input, which clears the source.
            var newInput = (source as IInputExternalSource)?.AddToDataContext(context);
            SwapSource(newInput);
        }

        public void SwapSource(IInput_Context contextInput)
        {
            var beforeDataContext = DataContext;
            SourceInput = contextInput;
            // Setting DataContext also switches the sampling context; the event then reports both
            // the new and the previous context.
            DataContext = contextInput?.DataContext;
            OnSwapSource?.Invoke(this, ContentChangedEventArgs.Create(DataContext, beforeDataContext));
        }

        internal event System.EventHandler<ContentChangedEventArgs> OnSwapSource;

        public SamplingContext SamplingContext { get; private set; }
        public OversamplingMode OversamplingMode { get; private set; }

        public IExternalSource ExternalSource => (RootInput as IInputExternalSource)?.Source;

        public override string SymbolName => SourceInput?.SymbolName ?? Name;

        public AdsContextHandler_Simple AdsContextHandler { get; }

        public Server.Symbol CreateSourceSymbol(InputMappingAreaSize areaSize)
        {
            // Returns null while the source is missing or is not an IInput_Context.
            if (!(SourceInput is IInput_Context src))
                return null;

            var iSymb = src.CreateSourceSymbol(areaSize);
            // The offset assigned in the source symbol becomes this input's offset, and the cached
            // acquisition copies that offset, so the cache is reset.
            Acquisition.IndexOffset = iSymb.IndexOffset;
            _EngineAcquisition = null;
            return iSymb;
        }



        public IEngineAcquisition EngineAcquisition
        {
            get
            {
                // Built on first access. If the container supplies no EngineAcquisition, the null
                // result is not cached and the container is asked again on the next read.
                if (_EngineAcquisition == null)
                    _EngineAcquisition = GetAcquisition();
                return _EngineAcquisition;
            }
        }

        private EngineAcquisition GetAcquisition()
        {
            var args = new AcquisitionEventArgs(this);
            // The container fills args.Acquisition, and this input's layout, type and sampling
            // data are then copied into it.
            Container.CreateEngineAcquisition(args);

            if (args.Acquisition is EngineAcquisition engAcq)
            {
                engAcq.ByteSize = ByteSize;
                engAcq.SymbolName = FullName;
                engAcq.IndexGroup = IndexGroup;
                engAcq.IndexOffset = IndexOffset;
                engAcq.TypeName = TypeName;
                engAcq.BaseTypeName = BaseTypeName;
                engAcq.TypeGuid = TypeGuid;
                engAcq.IsArray = IsArray;
                engAcq.ArrayLength = NumSubSymbols;
                engAcq.IsEnum = IsEnum;
                engAcq.EnumInfos = EnumInfos;
                engAcq.SamplingContext = SamplingContext;
                engAcq.OversamplingMode = OversamplingMode;
                return engAcq;
            }
            else
                return null;
        }
    }
}
