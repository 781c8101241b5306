/*
 * Engine module for one logger. The constructor builds a config from the module name, swaps in the
 * deserialized payload when init data is given, and then runs Init. Init creates the parameter and
 * output members from the reflected logger type and copies the payload values into them.
 * RefreshConfig runs before SafeOp and before the init data is serialized. It rebuilds the symbols
 * from the input pointers, writes the parameter values back into the payload and pushes that
 * payload to the content object. Subclasses supply the endpoint check and release.
 */
namespace TwinCAT.Measurement.Engine;

internal abstract class LoggerModule : CustomModule<MOC_CommLogger>, ILoggerModule_Internal
{
    private protected IParameterPayloadConverter PPConverter { get; set; }

    internal LoggerModule(Environment env, IModuleInfo moduleInfo, uint taskId, byte[] initData)
        : base(env, moduleInfo, taskId)
    {
        // The module name serves as both the logger name and the config title.
        Config = LoggerFactory.CreateConfig(name: moduleInfo.Name, title: moduleInfo.Name, taskId);

        // SetInitData must run before Init, so that the members are filled from the stored payload
        // and not from defaults.
        SetInitData(initData);
        Init();
    }

    public CommLoggerConfig Config { get; }

    private bool _UseFullNameResolution;
    public bool UseFullNameResolution
    {
        get => _UseFullNameResolution;
        set
        {
            // The change handler runs only when the value actually changes.
            if (_UseFullNameResolution != value)
            {
                _UseFullNameResolution = value;
                OnUseFullNameResolutionChanged();
            }
        }
    }

    private void OnUseFullNameResolutionChanged()
    {
    }

    public override ModuleErrorInfo ErrorInfo => MOC.ErrorInfo;

    public override bool IsVisualizationOnly => false;

    public override bool IsHelperModule => false;

    protected override void OnBeforeStateChange(StateTransition stateTrans)
    {
        base.OnBeforeStateChange(stateTrans);

        // On the move to SafeOp, the payload is rebuilt and pushed before the endpoint is checked.
        // A reset to PreOp releases the endpoint.
        if (stateTrans.IsSetSafeOp())
        {
            RefreshConfig();
            ValidateUniqueEndpoint();
        }

        if (stateTrans.IsResetPreOp())
        {
            UnregisterEndpoint();
        }
    }

    private protected string ReadParameterValueOf(string parameterName)
    {
        // Returns null when no parameter has this name; with duplicate names the first one wins.
        return SubMember.OfType<CustomParameter>()
            .FirstOrDefault(p => p.Name == parameterName)?.ReadParameterValue();
    }

    /// <summary>
    /// Symbols follow the order of the dynamic input pointers and their sink members.
    /// </summary>
    private protected virtual List<Symbol> GetInputSymbols()
    {
        // select all input pointer sub members, linked or not
        var configSymbols = DynamicModuleInputPointer
            .SelectMany(x => x.SubMember.OfType<ISinkMember>())
            .Select(x => x.CreateConfigSymbol()).ToList();

        // write symbols name to the config
        SymbolNameUpdater.UpdateDuplication(configSymbols);

        return configSymbols;
    }

    protected abstract void ValidateUniqueEndpoint();

    protected abstract void UnregisterEndpoint();

    private protected virtual void SetSymbols()
    {
        var symbols = GetInputSymbols();

        // The whole collection is replaced, so channels that were removed drop out of the payload.
        Config.LoggerPayload.Symbols = CreateSymbolPayloadCollection(symbols);

    }

    public void Init()
    {
        // Init is public and also runs from the constructor; the flag makes every later call do
        // nothing.
        if (_IsInitialized)
            return;

        InitMOC(true);

        var reflector = ServerClientReflector.Instance;
        var loggerType = reflector.GetLoggerType(ModuleInfo.Name);
        var properties = reflector.GetReflectionProperties(loggerType);

        // The symbol creator depends on the payload's runtime type, so it is chosen after
        // SetInitData. PPConverter must exist before it is used below.
        SetSymbolCreator();
        SetParameterConverter();

        foreach (var symbol in SymbolCreator.CreateCustomVariables(properties))
            Add(symbol);

        var symbols = SubMember.OfType<ICustomMember>();
        // Values go from the payload into the parameters. The channel-count parameter then takes
        // the payload's symbol count, and stays unchanged when there are no symbols.
        PPConverter.ToParameter(symbols, Config.LoggerPayload);
        PPConverter.ToInputPointer(SubMember.OfType<NumChannelLoggerParameter>(), Config.LoggerPayload);

        _IsInitialized = true;
    }

    protected override void SetSymbolCreator()
    {
        // An Ads payload yields LoggerSymbolsCreatorAds; any other payload yields the plain
        // creator.
        SymbolCreator = LoggerFactory.CreateSymbolCreator(Config.LoggerPayload, Env, this.Id);
    }

    protected void SetParameterConverter()
    {
        PPConverter = new ParameterPayloadConverter();
    }

    public override void Add(IEngineMember add)
    {
        base.Add(add);

        if (add is ILoggerParameter p)
        {
            // Only the hierarchy parameter is subscribed, so that its value writes reach
            // UseFullNameResolution.
            if (p is UseHierarchyLoggerParameter hierarchyParam)
            {
                hierarchyParam.OnWriteValueString += UseHierarchyLoggerParameter_OnWriteValueString;
            }
        }
    }

    private void UseHierarchyLoggerParameter_OnWriteValueString(object sender, ValueEventArgs<string> e)
    {
        // bool.Parse accepts only "True" or "False" (in any letter case, with surrounding
        // whitespace); any other string throws FormatException.
        UseFullNameResolution = bool.Parse(e.Value);
    }

    public override byte[] GetInitData()
    {
        // Without a config or payload the result is an empty array. Otherwise the payload is
        // refreshed first, so the bytes hold the current parameters and channels.
        if (Config == null || Config.LoggerPayload == null) return new byte[0];

        RefreshConfig();

        return SerializerHelper.Serialize(Config.LoggerPayload);
    }

    private PayloadCollection<Symbol> CreateSymbolPayloadCollection(List<Symbol> symbols)
    {
        var payload = new PayloadCollection<Symbol>();
        // Null entries become default Symbols, which keeps the count and the positions.
        payload.AddRange(symbols.Select(x => x ?? new Symbol()));
        return payload;
    }

    public override void Reset()
    {
    }

    public override IEnumerable<KeyValuePair<string, object>> CallbacksSumCall()
    {
        return null!;
    }

    private void SetInitData(byte[] initData)
    {
        // Null init data keeps the default payload made by CreateConfig.
        if (initData == null)
            return;

        // The data is deserialized into the runtime type of the default payload, so it must match
        // the logger type named by the module.
        Config.LoggerPayload = SerializerHelper.Deserialize(Config.LoggerPayload.GetType(), initData);

    }

    private protected override MOC_CommLogger CreateMOC()
    {
        var moc = new MOC_CommLogger(Config);
        // Keeps the module's TaskId in step with the content object; Dispose detaches this
        // handler.
        moc.TaskIdChanged += Moc_TaskIdChanged;
        return moc;
    }

    private void Moc_TaskIdChanged(object sender, uint e)
    {
        this.TaskId = e;
    }

    private protected void RefreshConfig()
    {
        // Order matters: symbols first, then parameter values, then the push, so the content
        // object gets both.
        SetSymbols();     

        PPConverter.ToPayload(SubMember.OfType<ICustomMember>(), Config.LoggerPayload);

        MOC.RefreshConfig(Env, Config.LoggerPayload);
    }

    /// <summary>
    /// Inputs are not tracked here: Contains always returns false and Remove does nothing.
    /// </summary>
    public bool Contains(IInputBase input)
    {
        return false;
    }

    public void Remove(IInputBase input)
    {
    }

    public override void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port)
    {
        // One symbol entry is generated for each custom output, such as the diagnosis and
        // statistics outputs.
        foreach (var output in SubMember.OfType<ICustomOutput>())
        {
            SymbolCreator.GenerateSymbolic(symGen, port, Id, output);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The teardown inside this block runs once; base Dispose is called on every call.
        if (!_Disposed)
        {
            if (disposing)
            {
                // The endpoint is released before the task handler is detached.
                UnregisterEndpoint();
                if (this.MOC != null)
                {
                    MOC.TaskIdChanged -= Moc_TaskIdChanged;
                }
            }
        }

        base.Dispose(disposing);
    }
}
