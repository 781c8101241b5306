/*
 * Keeps one pipeline's mapping inputs in two places: a context-free set and one collection per
 * data context (ContextContainer). An input moves between them when its source is swapped. Inputs
 * always start context-free in DueCreateInput. When SwapSource raises OnSwapSource,
 * Input_OnSwapSource moves the input into its new context's collection, creating that collection
 * and a timeline input if needed. A context is torn down once only timeline inputs remain in it.
 * Collection change events keep the link counter, result handler list and per-input subscriptions
 * in step. Entering SafeOp lays out acquisition symbols and hands them to the MOC.
 */
using System.ComponentModel;
using System.Linq;

using Privalix.TwinCAT.TypeSystem;

using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine;

/// <summary>
/// Hands out consecutive index offsets within each data area. The first request for an area starts
/// at that area's base offset. For example, sizes 8 then 4 in the same area return base B, then
/// B+8, and leave B+12 stored.
/// </summary>
internal class InputMappingAreaSize {

    public uint AppendIdxOffset(uint areaNo, uint size) {
        if (!_AreaSizes.TryGetValue(areaNo, out var offset)) {
            offset = IndexOffsetHelper.TcDataAreaPidCreateWithOffset(areaNo, 0, false);
        }
        _AreaSizes[areaNo] = offset + size;
        return offset;
    }

    /// <summary>
    /// Area number mapped to the next free offset in that area, not to a size.
    /// </summary>
    Dictionary<uint, uint> _AreaSizes = new Dictionary<uint, uint>();
}

internal class InputMapping : EngineMember<MOC_InputMapping>, IInputMapping, ILinkableSourceContainer, IPipelineInvoker {
    /// <summary>
    /// Pre-incremented for each created input, so the first input gets 1. This class never
    /// decrements it.
    /// </summary>
    long _InputCounter = 0;
    /// <summary>
    /// Number of inputs currently linked, kept by Input_IsLinkedChanged. IsLinked is true while it
    /// is non-zero.
    /// </summary>
    uint _LinkCounter = 0;

    AdsContextHandler _AdsContextHandler;
    AdsContextHandler_Simple _AdsContextHandler_Simple;
    internal List<ResultHandler> ResultHandlers {
        get; private set;
    } = new List<ResultHandler>();

    internal InputMapping(Environment env, uint pipelineId, string pipelineName, AdsContextHandler adsContextHandler, InputMappingConfig config)
        : base(env, $"InputMapping_{pipelineName}_x{pipelineId:X8}") {
        Config = config;
        StaticInputs = new EngineMemberCollection<Input_Static>();
        PipelineId = pipelineId;
        PipelineName = pipelineName;
        ContextFreeInputs = new EngineReferenceCollection<Input_Mapping>();
        ContextFreeInputs.ContentChanged += InputsCollection_ContentChanged;

        // One input collection per data context. AddedList fires when a key gets its first list,
        // and ContentChanged of every list feeds OnInputsChanged.
        ContextBasedInputs = new TwinCAT.Measurement.Engine.Config.Helper.AutoListDictionary<ContextContainer, Input_Mapping>();
        ContextBasedInputs.AddedList += ContextBasedInputs_AddedList;
        ContextBasedInputs.ListContentChanged += InputsCollection_ContentChanged;

        _AdsContextHandler = adsContextHandler;
        InitMOC(false);
        // Shared by every Input_Mapping that DueCreateInput creates.
        _AdsContextHandler_Simple = new AdsContextHandler_Simple(_AdsContextHandler, Id);
    }

    internal uint PipelineId {
        get; private set;
    }

    internal string PipelineName {
        get;
        private set;
    }

    public IEnumerable<IMappingInput> Inputs => InputsContent.OfType<IMappingInput>();

    public event EventHandler<ContentChangedEventArgs>? InputsChanged;

    /// <summary>
    /// Union of context-bound and context-free inputs, with duplicates dropped.
    /// </summary>
    internal IEnumerable<Input_Mapping> InputsContent => ContextBasedInputs.Values.SelectMany(col => col.SubMember).Union(ContextFreeInputs.SubMember);

    /// <summary>
    /// Only inputs that sit in a data context collection, the ones that get ADS symbols.
    /// </summary>
    internal IEnumerable<Input_Mapping> InputsMapped => ContextBasedInputs.Values.SelectMany(col => col.SubMember);

    internal TwinCAT.Measurement.Engine.Config.Helper.AutoListDictionary<ContextContainer, Input_Mapping> ContextBasedInputs {
        get;
    }
    internal EngineReferenceCollection<Input_Mapping> ContextFreeInputs {
        get;
    }

    internal EngineMemberCollection<Input_Static> StaticInputs {
        get;
    }

    internal IEnumerable<ContextContainer> DataContexts => ContextBasedInputs.Keys;

    /// <summary>
    /// First requires each context collection to hold a timeline input, and throws during
    /// enumeration for a collection without one.
    /// </summary>
    internal IEnumerable<Input_Mapping> TimeLines => ContextBasedInputs.Values.Select(inputs => inputs.SubMember.First(inp => inp.IsTimeline));

    /// <summary>
    /// Context-free inputs do not count, so a mapping with only those cannot enter Op or SafeOp.
    /// </summary>
    internal bool IsEmpty => ContextBasedInputs.Count == 0;

    private protected DataContext ContextExtension {
        get; private set;
    }
    public bool IsLinked => _LinkCounter != 0;

    internal InputMappingConfig Config {
        get;
    }

    #region InputManagement

    /// <summary>
    /// Failures are reported through Errorhandler and then rethrown, wrapped in an EngineException.
    /// </summary>
    public IMappingInput CreateInput(string name) {
        try {
            return DueCreateInput(name);
        }
        catch (Exception ex) {
            var failure = new EngineException("Unable to create new input.", ex);
            Errorhandler(failure);
            throw failure;
        }
    }

    /// <summary>
    /// The new input is context-free. Adding it raises ContentChanged, which subscribes to its link
    /// and source events in OnInputsChanged.
    /// </summary>
    Input_Mapping DueCreateInput(string name) {
        var input = new Input_Mapping(Env, this, name, ++_InputCounter, _AdsContextHandler_Simple);
        ContextFreeInputs.Add(input);
        return input;
    }

    /// <summary>
    /// Unlike CreateInput, errors here (including a failed cast) are only reported and not
    /// rethrown.
    /// </summary>
    public void RemoveInput(IMappingInput input) {
        try {
            DueRemoveInput((Input_Mapping)input);
        }
        catch (Exception ex) {
            Errorhandler(ex);
        }
    }

    /// <summary>
    /// A mapped input is detached from its context source rather than deleted here. Its source is
    /// swapped to null, so it ends up back in the context-free set.
    /// </summary>
    void DueRemoveInput(Input_Mapping input) {
        if (!input.IsRemoveable) {
            throw new EngineException_IsLinked($"Can not remove input {input.Name} because there are active links to it.");
        }
        if (!input.IsMapped) {
            RemoveContextFreeInput(input);
        }
        else {
            if (input.BaseInput is Input_Context contextInput) {
                RemoveMappedInput(contextInput);
            }
        }
    }

    private protected override MOC_InputMapping CreateMOC() {
        return new MOC_InputMapping(PipelineId, PipelineName, this.Config);
    }

    /// <summary>
    /// This is an iterator, so nothing runs until it is enumerated. One InputMappingAreaSize is
    /// shared across all inputs, so offsets within an area never overlap. ContextExtension is
    /// overwritten per context and ends up holding the last context's sub-context. Context-free
    /// inputs get symbols only when they have a BaseInput.
    /// </summary>
    internal IEnumerable<Symbol> StartContexts() {
        var areaSize = new InputMappingAreaSize();
        foreach (var context in ContextBasedInputs.Keys) {
            var inputsCollection = ContextBasedInputs[context];

            foreach (var input in inputsCollection.SubMember) {
                yield return input.CreateSourceSymbol(areaSize);
            }
            ContextExtension = context.StartSubContext();
        }
        foreach (var input in ContextFreeInputs.SubMember) {
            if (input.BaseInput != null) {
                yield return input.CreateSourceSymbol(areaSize);
            }
        }
    }

    internal void StopContexts() {
        ContextExtension?.ResetSafeOp();
        ContextExtension = null;
    }

    /// <summary>
    /// Registers each context-bound input under this member's Id at its acquisition index offset.
    /// Context-free inputs are not published.
    /// </summary>
    internal void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port) {
        foreach (var input in this.InputsMapped) {
            symGen.AddNewSymbol(input.FullName, input.TypeGuid, port, this.Id, input.Acquisition.IndexOffset, null, input.Comment);
        }
    }
    /// <summary>
    /// An Input_Mapping goes through DueRemoveInput, whose "is linked" exception is not caught
    /// here.
    /// </summary>
    public void Remove(IInputBase input) {
        if (input is Input_Mapping inputMapping) {
            DueRemoveInput(inputMapping);
        }

        if (input is Input_Context inputContext) {
            RemoveMappedInput(inputContext);
        }
    }
    internal void RemoveContextFreeInput(Input_Mapping input) {
        if (ContextFreeInputs.SubMember.Contains(input)) {
            ContextFreeInputs.Remove(input);
        }
    }

    /// <summary>
    /// ToArray takes a snapshot first, because SwapSource can move the input out of the collection
    /// being enumerated.
    /// </summary>
    internal void RemoveMappedInput(Input_Context contextInput) {
        if (ContextBasedInputs.ContainsKey(contextInput.Container.ContextContainer)) {
            foreach (var input in ContextBasedInputs[contextInput.Container.ContextContainer].SubMember.Where(i => i.BaseInput == contextInput).ToArray()) {
                input.SwapSource(null);
            }
        }
    }

    /// <summary>
    /// Any over non-timeline inputs is false for an empty or timeline-only collection. Either case
    /// starts tearing down the context.
    /// </summary>
    internal void RemoveInput(Input_Mapping input, EngineMemberCollection<Input_Mapping> inputsCollection) {
        if (!input.IsRemoveable) {
            throw new EngineException_IsLinked($"Can not remove input {input.Name} because there are active links to it.");
        }

        inputsCollection.Remove(input);
        input.UnregisterOnBase();

        if (!inputsCollection.SubMember.Any(inp => !inp.IsTimeline)) {
            OnRemoveContext(input.DataContext as ContextContainer);
        }
    }

    /// <summary>
    /// When a context drops one of its Input_Context members, mapping inputs fed by it are
    /// detached.
    /// </summary>
    private void Context_InputsChanged(object? sender, ContentChangedEventArgs e) {
        foreach (var input in e.Removed.OfType<Input_Context>()) {
            this.RemoveMappedInput(input);
        }
    }

    private void InputsCollection_ContentChanged(object? sender, ContentChangedEventArgs e) {
        OnInputsChanged(e);
    }

    /// <summary>
    /// Subscribers are notified first. Then each added input registers its result handler container
    /// once. A container is dropped only after no context-bound input still roots in it.
    /// </summary>
    private void OnInputsChanged(ContentChangedEventArgs e) {
        InputsChanged?.Invoke(this, e);

        if (e.Added is not null) {
            foreach (var input in e.Added.OfType<Input_Mapping>()) {
                if (input.RootInput is Input_ResultHandler result_input) {
                    if (!ResultHandlers.Contains(result_input.Container)) {
                        ResultHandlers.Add(result_input.Container);
                    }
                }
                input.IsLinkedChanged += Input_IsLinkedChanged;
                input.OnSwapSource += Input_OnSwapSource;
            }
        }

        if (e.Removed is not null) {
            foreach (var input in e.Removed.OfType<Input_Mapping>()) {
                var root = input.RootInput;
                if (root is Input_ResultHandler result_input) {
                    if (ResultHandlers.Contains(result_input.Container)) {
                        if (!InputsMapped.Any(a => (a.RootInput as Input_ResultHandler)?.Container == result_input.Container)) {
                            ResultHandlers.Remove(result_input.Container);
                        }
                    }
                }
                input.IsLinkedChanged -= Input_IsLinkedChanged;
                input.OnSwapSource -= Input_OnSwapSource;
            }
        }
    }

    private void Input_IsLinkedChanged(object? sender, EventArgs e) {
        if (sender is Input_Mapping inp) {
            if (inp.IsLinked) {
                ++_LinkCounter;
            }
            else {
                --_LinkCounter;
            }
        }
    }

    /// <summary>
    /// A null context on either side stands for the context-free set, and an unchanged context
    /// means nothing moves. For example, swapping from context A to null moves the input from A's
    /// list to ContextFreeInputs. If A then holds only its timeline, A is removed.
    /// </summary>
    private void Input_OnSwapSource(object? sender, ContentChangedEventArgs e) {
        if (sender is Input_Mapping inp) {
            var removedContext = e.Removed.OfType<ContextContainer>().FirstOrDefault();
            var addedContext = e.Added.OfType<ContextContainer>().FirstOrDefault();
            if (removedContext == addedContext) {
                return;
            }
            var oldCollection = removedContext == null ? ContextFreeInputs : ContextBasedInputs[removedContext];
            // Add returns the key's collection and creates it when absent, which raises AddedList.
            EngineReferenceCollection<Input_Mapping>? newCollection = addedContext == null ? ContextFreeInputs : ContextBasedInputs.Add(addedContext, inp, false);

            oldCollection.Move(inp, newCollection);
            if (removedContext != null) {
                if (!ContextBasedInputs[removedContext].SubMember.Any(inp => !inp.IsTimeline)) {
                    this.OnRemoveContext(removedContext);
                }
            }
        }
    }

    /// <summary>
    /// Lets removals inside the context detach the mapping inputs built on them.
    /// </summary>
    void OnAddContext(ContextContainer context) {
        context.InputsChanged += Context_InputsChanged;
    }
    /// <summary>
    /// Works recursively: each call removes one remaining input, and RemoveInput calls back here
    /// until the list is empty. Only then is the key dropped, its ADS context entry for this
    /// destination removed and the handler unsubscribed.
    /// </summary>
    void OnRemoveContext(ContextContainer context) {
        var removeInput = ContextBasedInputs[context].SubMember.FirstOrDefault();
        if (removeInput is not null) {
            this.RemoveInput(removeInput, ContextBasedInputs[context]);
            return;
        }
        ContextBasedInputs.Remove(context);
        _AdsContextHandler.Remove(context.Id, this.Id);
        context.InputsChanged -= Context_InputsChanged;
    }

    protected override void OnBeforeStateChange(StateTransition stateTrans) {
        base.OnBeforeStateChange(stateTrans);
        // Result handlers go to Op before the symbols are built. ToList forces StartContexts to
        // run now and assign fresh offsets for this start.
        if (stateTrans.IsSetSafeOp()) {
            foreach (var result in ResultHandlers) {
                result.SetOp();
            }

            var symbols = StartContexts().ToList();
            var dataContexts = DataContexts.Select(dc => dc.Id);
            var masks = _AdsContextHandler.LookUpContextMasksByDestination(Id);
            MOC.SetSymbols(symbols, dataContexts, masks, Env);
        }
    }

    protected override bool CanSetOp() {
        return base.CanSetOp() && !IsEmpty;
    }

    /// <summary>
    /// At least one data context is required, as for CanSetOp.
    /// </summary>
    protected override bool CanSetSafeOp() {
        return base.CanSetSafeOp() && !IsEmpty; ;
    }

    protected override void OnAfterStateChange(StateTransition stateTrans) {
        // The sub-context is stopped before the base class finishes the reset.
        if (stateTrans.IsResetSafeOp()) {
            StopContexts();
        }
        base.OnAfterStateChange(stateTrans);
    }

    public bool Contains(IInputBase input) => InputsContent.Contains(input);

    /// <summary>
    /// OrderByDescending on a bool puts linked inputs first, so a linked match wins over an
    /// unlinked one with the same root.
    /// </summary>
    internal Input_Mapping? LookupInputByRoot(IExternalInput input) {
        var loockup = InputsMapped;
        if (loockup is null) {
            return null;
        }
        return loockup
            .OrderByDescending(inp => inp.IsLinked)
            .FirstOrDefault(inp => inp.RootInput == input);
    }

    #endregion

    #region Linking

    /// <summary>
    /// Only IInputExternalSource inputs are raised. They go into the normal context and reuse an
    /// existing mapping input when one already wraps that context input; anything else returns
    /// null.
    /// </summary>
    internal Input_Mapping? RiseInput(IExternalInput input) {
        if (input is IInputExternalSource normalExtInput) {
            var contextInput = normalExtInput.AddToNormalContext();
            return FindOrCreateInput(contextInput);
        }
        return null;
    }

    public void CreateEngineAcquisition(AcquisitionEventArgs args) {
        InvokePipeline(PipelineInvokation.GetAcquisition, args);
    }

    #region Static

    /// <summary>
    /// Names run Value1, Value2 and so on. The counter is not decremented on removal.
    /// </summary>
    public Input_Static CreateStaticInput(string typeName) {
        var input = new Input_Static(this, $"Value{++_StaticValueCount}", Env.TypeSystemHelper) {
            SelectedTypeName = typeName,
        };
        StaticInputs.Add(input);
        return input;
    }
    IStaticInput IInputMapping.CreateStaticInput(string typeName) {
        return CreateStaticInput(typeName);
    }

    int _StaticValueCount = 0;

    #endregion

    /// <summary>
    /// Runs when a context gets its first list. If that first entry is not a timeline, an input
    /// named by the context's ContextTimeline is created.
    /// </summary>
    private void ContextBasedInputs_AddedList(object? sender, TwinCAT.Measurement.Engine.Config.Helper.AddListEventArgs<ContextContainer, Input_Mapping> e) {
        OnAddContext(e.Key);
        if (!e.InitEntry.IsTimeline) {
            this.CreateInput(e.Key.ContextTimeline);
        }
    }

    /// <summary>
    /// Context-free inputs fed by this static value are detached before it is removed, so none
    /// keeps pointing at it.
    /// </summary>
    public void RemoveStaticInput(IStaticInput input) {
        if (input is Input_Static inputStatic && StaticInputs.SubMember.Contains(inputStatic)) {
            foreach (var item_to_be_unlinked in ContextFreeInputs.SubMember.Where(x => x.BaseInput == input)) {
                item_to_be_unlinked.SwapSource(null);
            }
            StaticInputs.Remove(inputStatic);
        }
    }

    public IMappingInput? CreateLink(IExternalInput externalInput, IEngineMember rawSink, string? customSymbolName = null) {
        return CreateLink(externalInput as IInputExternalSource, rawSink, customSymbolName);
    }

    /// <summary>
    /// Throws when CreateContextInput finds no suitable context for the sink.
    /// </summary>
    internal IInput_Mapping CreateLink(IInputExternalSource externalInput, IEngineMember rawSink, string? customSymbolName = null) {
        var contextInput = CreateContextInput(externalInput, rawSink);
        if (contextInput is null) {
            throw new EngineException($"Unable to select context for {externalInput.Name} -> {rawSink.Name}");
        }
        return CreateLink(contextInput, rawSink, customSymbolName);
    }

    /// <summary>
    /// A ModuleInputPointer sink gets the normal context when the data type fits. Failing that, an
    /// array source gets the oversampling context; otherwise the result is null. Any other sink
    /// always gets the normal context.
    /// </summary>
    internal IInput_Context? CreateContextInput(IInputExternalSource externalInput, IEngineMember sink) {

        if (sink is ModuleInputPointer pointer) {
            if (pointer.CheckDataType(externalInput, true)) {
                return externalInput.AddToNormalContext();
            }
            else if (externalInput.IsArray) {
                return externalInput.AddToOversamplingContext();
            }
        }
        else {
            return externalInput.AddToNormalContext();
        }
        return null;
    }

    internal IInput_Mapping CreateLink(IInput_Context contextInput, IEngineMember rawSink, string? customSymbolName = null) {
        var nInput = FindOrCreateInput(contextInput);
        this.CreateLink(nInput, rawSink as IDataPointerSink, customSymbolName);
        return nInput;
    }

    void CreateLink(Input_Mapping input, IDataPointerSink sink, string? customSymbolName) {
        sink.AddLink(input, customSymbolName);
    }

    /// <summary>
    /// Reuses the mapping input already wrapping this context input, so linking the same source
    /// twice shares one input.
    /// </summary>
    Input_Mapping FindOrCreateInput(IInput_Context contextInput) {
        if (FindInput(contextInput, out var input)) {
            return input;
        }
        return CreateInput(contextInput);
    }

    /// <summary>
    /// Created context-free; SwapSource then moves it into the context collection through
    /// Input_OnSwapSource.
    /// </summary>
    Input_Mapping CreateInput(IInput_Context contextInput) {
        var nInput = DueCreateInput(contextInput.Name);
        nInput.SwapSource(contextInput);
        return nInput;
    }

    /// <summary>
    /// Searches the context's collection, or the context-free set when that context has no
    /// collection yet, matching on BaseInput.
    /// </summary>
    bool FindInput(IInput_Context contextInput, out Input_Mapping input) {
        if (!ContextBasedInputs.TryGetValue(contextInput.DataContext as ContextContainer, out var inputsCollection)) {
            inputsCollection = ContextFreeInputs;
        }
        return inputsCollection.Find((state, item) => item.BaseInput == state, contextInput, out input);
    }
    #endregion

    public event EventHandler<InvokePipelineArgs>? PipelineInvoke;

    public void InvokePipeline(PipelineInvokation reason, object? arg = null) {
        PipelineInvoke?.Invoke(this, new InvokePipelineArgs(reason, arg));
    }

    public void InvokePipeline(params KeyValuePair<PipelineInvokation, object?>[] args) {
        PipelineInvoke?.Invoke(this, new InvokePipelineArgs(args));
    }

    /// <summary>
    /// Relays another invoker's event, keeping its original sender.
    /// </summary>
    private void PipelineInvoker_PipelineInvoke(object? sender, InvokePipelineArgs e) {
        PipelineInvoke?.Invoke(sender, e);
    }
    public bool Implement_Reset => false;
}
