/*
 * Wraps one runtime module instance as an engine container. The constructor strips any
 * method-parameter suffix from the init data, builds the MOC, and then creates parameter,
 * data-pointer and data-area members from the instance; when the callback interface is present it
 * also creates method members. Members pass through OnMemberAdded, which wires relations, effect
 * items, groups and event handlers between them, and OnMemberRemoved undoes that wiring. Outputs
 * report link changes and acquisition requests, and input pointers report linked data contexts.
 * Callbacks, resets, acquisitions and parameter writes in Op state leave as PipelineInvoke events.
 * GetInitData writes the method-parameter suffix that StripMethodParamSuffix reads back, so saved
 * method-parameter values survive a save and load.
 */
using Privalix.TwinCAT.TypeSystem;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Specify the interaction between objects and MOC
    /// I/O-Process <see cref="IDataContext"/> related events are handled here
    /// </summary>
    class Module : EngineContainer<MOC_Module>, IModule_Internal, IValueUpdater
    {
        /// <summary>
        /// Compared in the constructor against each interface of the instance: a match with the
        /// first sets Implement_Reset and a match with the second sets Implement_Callbacks. Neither
        /// id is ever collected as a method interface.
        /// </summary>
        static readonly Guid INTERFACEGUID_RESET = new("27E24526-A8E1-4E87-9653-ED291C33D6EE");
        static readonly Guid INTERFACEGUID_CALLBACK = new("A0D6710D-714C-43D8-B79B-E5E4A8AA92B5");
        /// <summary>
        /// Marker placed in front of the method-parameter JSON suffix by
        /// AppendMethodParameterValues and compared byte by byte in StripMethodParamSuffix. Both
        /// sides read this one array, so the writer and the reader agree on it.
        /// </summary>
        static readonly byte[] METHOD_PARAM_MAGIC = { 0x4D, 0x50, 0x56, 0x00 }; // "MPV\0"

        /// <summary>
        /// Assigned from MOC.Instance in InitSymbols, so it stays null until InitMOC has run. The
        /// constructor depends on that order.
        /// </summary>
        private ITcModuleInst _Instance;
        private string _InstanceName;
        private ModuleInfo _ModuleInfo;
        /// <summary>
        /// Number of currently linked outputs, raised and lowered by
        /// OnModuleOutput_IsLinkedChanged. IsLinked is true while it is nonzero.
        /// </summary>
        private uint _LinkCounter;
        /// <summary>
        /// Null until LambdaState is first read. After that the computed value is cached and never
        /// recomputed.
        /// </summary>
        private LambdaState? _LambdaState;
        private SamplingContext _SamplingContext;
        /// <summary>
        /// OnMemberAdded files each member of a known kind into one of these four collections,
        /// chosen by its type; nothing in this class removes entries again.
        /// </summary>
        private MemberGroupCollection _OutputGroups = new MemberGroupCollection();
        private MemberGroupCollection _InputGroups = new MemberGroupCollection();
        private MemberGroupCollection _ParameterGroups = new MemberGroupCollection();
        private MemberGroupCollection _MethodGroups = new MemberGroupCollection();

        internal Module(Environment env, ModuleInfo moduleInfo, uint taskId, byte[] initData) : base(env, moduleInfo.DisplayName)
        {
            // The handler delegates are created once and stored, so the same instances can later
            // be removed with -=. They must exist before InitMOC and InitSymbols add data areas,
            // because adding an area subscribes these delegates to its outputs, and subscribing a
            // null delegate would attach nothing.
            ModuleOutput_EngineAcquisitionOrder = OnModuleOutput_EngineAcquisitionOrder;
            ModuleOutput_IsLinkedChanged = OnModuleOutput_IsLinkedChanged;
            // Must exist before any input pointer can report a link through Input_LinkChanged.
            _LinkedContexts = new List<IDataContext>();
            _ModuleInfo = moduleInfo;
            // Only the base init data is kept in InitData, which later reaches CreateMOC and
            // ParseInitData. The stripped method-parameter values stay in _methodParamValues until
            // InitMethods restores them.
            InitData = StripMethodParamSuffix(initData, out _methodParamValues);
            TaskId = taskId;
            Enabled = true;

            // CreateMOC reads InitData and TaskId, so both are set above this call. InitSymbols
            // then takes the instance from the new MOC.
            InitMOC(true);
            InitSymbols();

            var interfaceIds = new List<Guid>();
            // The two known interface ids only set flags. Any other interface whose type namespace
            // equals the instance's class factory is kept as a candidate source of method members.
            foreach (var member in _Instance.Interfaces)
            {

                var guid = member.Iid;
                if (guid == INTERFACEGUID_RESET)
                {
                    Implement_Reset = true;
                    continue;
                }
                if (guid == INTERFACEGUID_CALLBACK)
                {
                    Implement_Callbacks = true;
                    continue;
                }

                // fetch reflective information for this module
                if (member.TypeRef.TypeNameSpace == _Instance.ClassFactory)
                    interfaceIds.Add(guid);
            }
            
            // Method members are created only when the module exposes the callback interface and
            // at least one class-factory interface was found.
            if (Implement_Callbacks && interfaceIds.Any())
            {
                InitMethods(interfaceIds);
            }
        }
        
        #region IModuleConfiguration   
        /// <summary>
        /// Set by AddDataPointer to the input pointer whose short name is "tTimestamp"; stays null
        /// when the module has none.
        /// </summary>
        internal ModuleInputPointer Timeline { get; private set; }
        /// <summary>
        /// Set by AddParameter to the parameter of category "Cycletime"; if several have it, the
        /// last one added wins. OnSamplingContextChanged writes the cycle time into it.
        /// </summary>
        internal ModuleParameter CycleTimeParameter { get; private set; }
        
        /// <inheritdoc />
        public IModuleInfo ModuleInfo => _ModuleInfo;    
        
        #region Module persistence id
        /// <inheritdoc />
        public byte[] InitData { get; private set; }
        #endregion Module persistence id
        #endregion
        #region IModuleLicense
        /// <inheritdoc />
        public IReadOnlyCollection<Guid> InterfaceGuids => _Instance.Interfaces.Select(i => i.Iid).ToList().AsReadOnly();
        /// <inheritdoc />
        public IReadOnlyCollection<Guid> LicenseIds {
            get
            {
                // Each license id string is parsed with new Guid, which throws FormatException for
                // text that is not a GUID.
                var licStr = _Instance?.LicenseIds?.ToStringArray();
                if (licStr != null && licStr.Any())
                {
                    return licStr
                            .Select(s => new Guid(s))
                            .ToList()
                            .AsReadOnly();
                }
                // With no license ids the result is null, not an empty collection, so callers must
                // check for null.
                return null;
            }
        }
        #endregion IModuleLicense
        #region IModuleError

        /// <inheritdoc />
        public ModuleErrorInfo ErrorInfo => MOC.ErrorInfo;
        #endregion IModuleError
        #region Lambda simulation
        /// <summary>
        /// Set in the constructor and afterwards updated through Moc_TaskIdChanged whenever the MOC
        /// reports a new task id.
        /// </summary>
        public uint TaskId { get; private protected set; }
        private protected override MOC_Module CreateMOC()
        {
            // The MOC is built from the stripped InitData and the current TaskId. Subscribing here
            // keeps TaskId in step with the MOC, and Dispose removes the subscription.
            var m = new MOC_Module(_ModuleInfo, InitData, TaskId);
            m.TaskIdChanged += Moc_TaskIdChanged;
            return m;
        }

        private void Moc_TaskIdChanged(object? sender, uint e)
        {
            TaskId = e;
        }

        /// <inheritdoc />
        public bool IsVisualizationOnly => this.ModuleInfo.IsVisualizationOnly;

        /// <inheritdoc />
        public bool IsHelperModule => this.ModuleInfo.IsHelperModule;
        /// <inheritdoc />
        public bool IsLinked => _LinkCounter != 0;

        /// <inheritdoc />
        public LambdaState LambdaState
        {
            get
            {
                // Precedence on first read: a LambdaState other than None in ModuleInfo, then a
                // parameter named "isLambda0" (giving Testing), then the IsLambda flag (Master or
                // None). Example: ModuleInfo says None and an "isLambda0" parameter exists, so the
                // result is Testing even when IsLambda is true. Because the result is cached, a
                // parameter added after the first read cannot change it.
                if (_LambdaState == null)
                {
                    if (this.ModuleInfo.LambdaState != LambdaState.None)
                    {
                        _LambdaState = this.ModuleInfo.LambdaState;
                    }
                    else if(SubMember.OfType<IModuleParameter>().Any(x => x.SymbolShortName == "isLambda0"))
                    {
                        _LambdaState = LambdaState.Testing;
                    }
                    else
                    {
                        _LambdaState = this.ModuleInfo.IsLambda ? LambdaState.Master : LambdaState.None;
                    }
                }
                return _LambdaState.Value;
            }
        }

        /// <inheritdoc />
        public event EventHandler<ValueEventArgs<SamplingContext>> SamplingContextChanged;

        /// <inheritdoc />
        public SamplingContext SamplingContext
        {
            get => _SamplingContext;
            set
            {
                // Assigning an equal context does nothing. A different one raises
                // SamplingContextChanged, then writes the new cycle time and clears all
                // acquisitions.
                if (!_SamplingContext.Equals(value))
                {
                    _SamplingContext = value;
                    OnSamplingContextChanged();
                }
            }
        }
        void OnSamplingContextChanged()
        {
            SamplingContextChanged?.Invoke(this, new ValueEventArgs<SamplingContext>(SamplingContext));
            // The cycle time is written as the text of its ToString. Nothing is written when no
            // Cycletime parameter was found.
            CycleTimeParameter?.WriteValue(SamplingContext.CycleTime.ToString());
            // Acquisitions taken under the old sampling context are dropped from every data area.
            ClearAcquisitions();
        }
        #endregion Lambda simulation
        #region MemberGroup
        /// <inheritdoc />
        public IReadOnlyCollection<IModuleMemberGroup> OutputGroups => _OutputGroups.AsReadOnly();

        /// <inheritdoc />
        public IReadOnlyCollection<IModuleMemberGroup> InputGroups => _InputGroups.AsReadOnly();

        /// <inheritdoc />
        public IReadOnlyCollection<IModuleMemberGroup> ParameterGroups => _ParameterGroups.AsReadOnly();

        /// <inheritdoc />
        public IReadOnlyCollection<IModuleMemberGroup> MethodGroups => _MethodGroups.AsReadOnly();
        #endregion MemberGroup
        #region Transition
        /// <inheritdoc />
        protected override bool CanSetSafeOp() => ErrorInfo.IsOk();
        #endregion Transition

        #region Member creation
        /// <summary>
        /// Captures State at the moment of the call, so each member starts with the module's state
        /// at its creation. RootName is the instance name that InitSymbols reads before it creates
        /// any member.
        /// </summary>
        ModuleMember.InitParams MemberInit()
        {
            return new ModuleMember.InitParams { Env = Env, ObjectId = Id, RootName = _InstanceName, State = State };
        }
        /// <summary>
        /// Parameters are added before data pointers and data areas. OnInputPtrAdded and
        /// SetOversamplingParameter search the parameters already present, so this order lets new
        /// inputs and outputs find their negation, copy-value and oversampling parameters.
        /// </summary>
        private protected virtual void InitSymbols()
        {
            _Instance = MOC.Instance;
            _InstanceName = _Instance.InstanceName;
            // Null when InitData is null; in that case every parameter is invalidated instead of
            // loaded.
            Dictionary<uint, byte[]> paramValues = ParseInitData(InitData);
                
            foreach (var child in _Instance.Parameters)
            {
                AddParameter(child, paramValues);
            }

            foreach (var child in _Instance.DataPointers)
            {
                AddDataPointer(child);
            }

            foreach (var child in _Instance.DataAreas)
            {
                AddDataArea(child);
            }
        }

        /// <summary>
        /// Maps each init-data entry's IndexOffset to its bytes. If two entries share an offset,
        /// the later one overwrites the earlier. AddParameter looks these values up by parameter
        /// Pid.
        /// </summary>
        Dictionary<uint, byte[]> ParseInitData(byte[] initData)
        {
            if (initData == null)
            {
                return null;
            }

            Dictionary<uint, byte[]> values = new Dictionary<uint, byte[]>();
            foreach (InitDataEntry entry in ParseInitDataHelper.ParseInitDataEntries(initData))
            {
                values[entry.IndexOffset] = entry.Data;
            }
            return values;
        }
        ModuleParameter CreateParameter(ITcParameter param)
        {
            var initParams = MemberInit();
            // An array-category parameter that cannot be viewed as ITcArrayParameter yields null,
            // and AddParameter then skips it. An array carrying a WBC_DynamicDataArea or
            // WBC_SizeRelationParameter property becomes the dynamic array type.
            if (param.Category == TcTypeCategory.Array)
            {
                if (!param.Is<ITcArrayParameter>(out ITcArrayParameter array))
                {
                    return null;
                }

                if (array.ParameterProperties.Any(prop => prop.Name == "WBC_DynamicDataArea" || prop.Name == "WBC_SizeRelationParameter"))
                {
                    return new ModuleParameterArrayDynamic(initParams, array);
                }
                return new ModuleParameterArray(initParams, array);
            }
            return new ModuleParameter(initParams, param);
        }
        void AddParameter(ITcParameter param, Dictionary<uint, byte[]> values)
        {
            var p = CreateParameter(param);
            if (p == null)
            {
                return;
            }
            // Add runs OnMemberAdded before the value is set, so relations and effect items are
            // wired first.
            Add(p);
            // A stored value is loaded only when init data exists, the parameter is writable and
            // an entry with its Pid is present. It is written with raiseEvent false, so no change
            // event fires during construction. In every other case the parameter is invalidated.
            if (values != null && !param.IsReadOnly && values.TryGetValue(p.Pid, out var data))
            {
                p.WriteLocalSymbolValue(data, false);
            }
            else
            {
                p.Invalidate();
            }

            if (p.Category == "Cycletime")
            {
                CycleTimeParameter = p;
            }
        }
        void AddDataArea(ITcDataArea dataArea)
        {
            var initParams = MemberInit();
            // Areas without the DynamicDataArea flag become plain IO areas; flagged areas become
            // dynamic output areas.
            if ((dataArea.Flags & TcStaticDataAreaFlags.DynamicDataArea) != TcStaticDataAreaFlags.DynamicDataArea)
            {
                var a = new ModuleIODataArea(initParams, dataArea);
                Add(a);
                return;
            }

            var dynOut = new ModuleDataAreaDynamicOut(initParams, dataArea);
            Add(dynOut);
        }

        void AddDataPointer(ITcDataPointer symbol)
        {
            var initParams = MemberInit();
            var dp = Env.TypeSystemHelper.CreateDPSymbol(symbol);
            // A pointer becomes a dynamic array input only when its XML starts with
            // "<DataAreaDynamic" and it is an array pointer. All other pointers get their WBC
            // properties parsed from the XML and become plain input pointers.
            if (!string.IsNullOrEmpty(symbol.Xml) && symbol.Xml.StartsWith("<DataAreaDynamic") &&
                symbol.Is<ITcArrayDataPointer>(out ITcArrayDataPointer arrayInput))
            {
                ModuleInputPointerArrayDynamic inDynamic = new(initParams, arrayInput);
                Add(inDynamic);
            }
            else
            {
                initParams.Properties = WBC_Parser.ParseProperties(symbol.Xml);

                var m = new ModuleInputPointer(initParams, dp);
                Add(m);

                // Only the plain branch can supply Timeline, so a dynamic array pointer named
                // "tTimestamp" would not be picked.
                if (m.SymbolShortName == "tTimestamp")
                    Timeline = m;
            }
        }
        void InitMethods(IEnumerable<Guid> methodInterfaceIds)
        {
            var initParams = MemberInit();
            foreach (var methodInterfaceId in methodInterfaceIds)
            {
                // Each candidate interface id is resolved through the type system; ids with no
                // type or no methods are skipped.
                var type = Env.TypeSystemHelper.LookupTypeByGuid(methodInterfaceId);

                if (type?.Methods == null)
                    continue;

                foreach (var method in type.Methods)
                {
                    // Only methods with a WBC_Usage property whose value is "Show" become members;
                    // all other methods are skipped.
                    if (!method.Properties.Any(p => p.Name == "WBC_Usage" && p.Value == "Show"))
                    {
                        continue;
                    }

                    var m = new ModuleMethod(initParams, method);
                    Add(m);

                    if (_methodParamValues != null)
                    {
                        foreach (ModuleMethodParameter param in m.MethodParameters.OfType<ModuleMethodParameter>())
                        {
                            // Key format example: method "Start" with parameter "speed" gives
                            // "Start.speed". AppendMethodParameterValues writes the same format,
                            // so saved values find their parameter again.
                            string key = m.Name + "." + param.Name;
                            if (_methodParamValues.TryGetValue(key, out string savedJson))
                            {
                                param.RestoreValue(savedJson);
                            }
                        }
                    }
                }
            }
        }
        internal virtual void OnRemove()
        {
            // Marks each direct ModuleMember as orphaned when the module is removed.
            foreach (var m in SubMember.OfType<ModuleMember>())
            {
                m.IsOrphan = true;
            }
        }
        #endregion Member creation

        #region Child related
        /// <inheritdoc />
        public override string ToString()
        {
            return Name;
        }
        #endregion Child related


        #region Added

        /// <inheritdoc />
        protected override void OnMemberAdded(IEngineMember added)
        {
            // Base handling runs first, so the new member is already in SubMember when the
            // searches below run.
            base.OnMemberAdded(added);
            // Only the first matching case runs, so the specific member types must stay above the
            // ModuleMember catch-all. Each specific case runs its own wiring, then the shared
            // OnModuleMemberAdded, then files the member into its group. Other ModuleMember types
            // get only the shared wiring and no group.
            switch (added)
            {
                case ModuleInputPointer inpPtr:
                    OnInputPtrAdded(inpPtr);
                    OnModuleMemberAdded(inpPtr);
                    _InputGroups.AddGroupMember(inpPtr);
                    break;
                case ModuleParameter param:
                    OnParameterAdded(param);
                    OnModuleMemberAdded(param);
                    _ParameterGroups.AddGroupMember(param);
                    break;
                case ModuleDataArea area:
                    OnDataAreaAdded(area);
                    OnModuleMemberAdded(area);
                    _OutputGroups.AddGroupMember(area);
                    break;
                case ModuleMethod method:
                    OnMethodAdded(method);
                    OnModuleMemberAdded(method);
                    _MethodGroups.AddGroupMember(method);
                    break;

                case ModuleMember mem:
                    OnModuleMemberAdded(mem);
                    break;
            }

            // In a visualization-only module, every added ModuleMember is flagged the same way.
            if (IsVisualizationOnly)
            {
                if (added is ModuleMember mm)
                {
                    mm.IsVisualizationOnly = true;
                }
            }

        }

        void OnDataAreaAdded(ModuleDataArea area)
        {
            // Subscribing to content changes lets outputs that enter the area later receive the
            // same wiring as the outputs present now.
            area.ContentChanged += DataArea_ContentChanged;
            foreach (var o in area.GetSubMember<ModuleOutput>())
            {
                o.IsLinkedChanged += ModuleOutput_IsLinkedChanged;
                o.EngineAcquisitionOrder += ModuleOutput_EngineAcquisitionOrder;
                SetOversamplingParameter(o);
            }
        }

        /// <summary>
        /// Binds the output to the parameter whose short name equals OversamplingParameterName,
        /// stopping at the first match. Outputs with an empty name are skipped. The scan only sees
        /// parameters already added, and OnParameterAdded does not bind oversampling parameters.
        /// </summary>
        void SetOversamplingParameter(ModuleOutput output)
        {
            if (string.IsNullOrEmpty(output.OversamplingParameterName))
            {
                return;
            }
            foreach (var p in SubMember.OfType<ModuleParameter>())
            {
                OnOutputParameterAdded(output, p);
                if (output.OversamplingParameter != null)
                    break;
            }
        }

        void OnModuleMemberAdded(ModuleMember member)
        {
            // The new member and each other direct ModuleMember are related in both directions.
            // Example: adding C to A and B makes A–C, C–A, B–C and C–B.
            foreach (var m in SubMember.OfType<ModuleMember>())
            {
                if (m == member)
                    continue;

                SetRelatedMember(member, m);
                SetRelatedMember(m, member);
            }

            if (member is IDynamicModuleMember dynamicMember)
            {
                // Dynamic members recompute themselves now that their relations are known.
                dynamicMember.Update();
            }
            foreach (var param in SubMember.OfType<ModuleParameter>())
            {
                member.TryAddEffectByItem(param);
            }
            // This module becomes the member's IValueUpdater, through which WriteValueToServer and
            // UpdateValueFromServer are offered.
            member.Updater = this;
        }

        public void WriteValueToServer(ObjectParameterValueEventArgs args)
        {
            // In Op state the write goes through the pipeline as WriteParameter. In any other
            // state it goes directly to the runtime client with the parameter id and value.
            if (State == ObjectState.Op)
            {
                InvokePipeline(PipelineInvokation.WriteParameter, args);
            }
            else
            {
                Env.RuntimeClient.WriteObjectParameter(Id, args.ParameterId, args.Value);
            }
        }

        public void UpdateValueFromServer(ModuleMember member)
        {
            // Reads ByteSize bytes for the member's Pid and stores them locally without raising a
            // change event.
            byte[] buffer = Env.ReadObjectParameter(Id, member.Pid, (int)member.ByteSize, member.Name);
            member.WriteLocalSymbolValue(buffer, raiseEvent: false);
        }

        private void SetRelatedMember(ModuleMember member, ModuleMember otherMember)
        {
            member.TryAddRelatedMember(otherMember);
        }

        private void OnModuleMemberRemoved(ModuleMember member)
        {
            // Reverses OnModuleMemberAdded: relations are dropped on both sides, then the updater
            // and the member's callback handler are detached.
            member.ClearRelatedMember();
            UnsetRelatedMember(member);
            member.Updater = null;
            member.CallbackInvokation -= Callback_CallInvokation;
        }

        void UnsetRelatedMember(ModuleMember member)
        {
            foreach (var m in SubMember.OfType<ModuleMember>())
            {
                if (m == member)
                    continue;

                m.TryRemoveRelatedMember(member);
            }
        }
        void OnParameterAdded(ModuleParameter parameter)
        {
            // Only input pointers that already hold a negation parameter are matched against the
            // new parameter. Every input pointer, every data area and every other parameter
            // receives the new parameter as a possible effect item.
            foreach (var m in SubMember.OfType<ModuleInputPointer>())
            {
                if (m.NegationParameter != null)
                {
                    OnInputPtrParameterAdded(m, parameter);
                }
                m.TryAddEffectByItem(parameter);
            }
            foreach (var m in SubMember.OfType<ModuleDataArea>())
            {
                m.TryAddEffectByItem(parameter);
            }
            foreach (var m in SubMember.OfType<ModuleParameter>())
            {
                if (m == parameter)
                    continue;

                m.TryAddEffectByItem(parameter);
            }
        }

        protected virtual void OnInputPtrAdded(ModuleInputPointer input)
        {
            // Stops scanning parameters once both a negation and a copy-value parameter have been
            // bound. Otherwise a later matching parameter replaces an earlier one.
            foreach (var param in SubMember.OfType<ModuleParameter>())
            {                
                OnInputPtrParameterAdded(input, param);
                // Matching stops once both a negation and a copy-value parameter are found.
                if (input.NegationParameter != null && input.CopyValueParameter != null)
                    break;
            }

            // Input_LinkChanged keeps _LinkedContexts in step with this input's link;
            // OnInputPtrRemoved removes the handler again.
            input.LinkChanged += Input_LinkChanged;
        }

        protected virtual void OnMethodAdded(ModuleMethod method)
        {
            // Each parameter may be affected by the new method.
            foreach (var param in SubMember.OfType<ModuleParameter>())
            {
                param.TryAddEffectByItem(method);
            }
        }

        /// <summary>
        /// Update the number of linked inputs/outputs of the module
        /// </summary>
        EventHandler ModuleOutput_IsLinkedChanged { get; }
        void OnModuleOutput_IsLinkedChanged(object sender, EventArgs e)
        {
            // Each link change moves the counter by one. Example: two outputs linked and then one
            // unlinked leaves 1, so IsLinked stays true.
            if (sender is ModuleOutput output)
            {
                if (output.IsLinked)
                    _LinkCounter++;
                else
                    _LinkCounter--;
            }
        }

        EventHandler<AcquisitionEventArgs> ModuleOutput_EngineAcquisitionOrder { get; }
        void OnModuleOutput_EngineAcquisitionOrder(object sender, AcquisitionEventArgs e)
        {
            // An output's acquisition request is forwarded unchanged to the pipeline as
            // GetAcquisition.
            InvokePipeline(PipelineInvokation.GetAcquisition, e);
        }
        void DataArea_ContentChanged(object sender, ContentChangedEventArgs e)
        {
            // Outputs that join an area after it was added get the same subscriptions and
            // oversampling lookup as in OnDataAreaAdded.
            foreach (var o in e.Added.OfType<ModuleOutput>())
            {
                o.IsLinkedChanged += ModuleOutput_IsLinkedChanged;
                o.EngineAcquisitionOrder += ModuleOutput_EngineAcquisitionOrder;
                SetOversamplingParameter(o);
            }

            // Removed outputs lose their oversampling binding and both handlers, as in
            // OnDataAreaRemoved.
            foreach (var o in e.Removed.OfType<ModuleOutput>())
            {
                o.OversamplingParameter = null;
                o.IsLinkedChanged -= ModuleOutput_IsLinkedChanged;
                o.EngineAcquisitionOrder -= ModuleOutput_EngineAcquisitionOrder;
            }
        }

        protected virtual void OnInputPtrParameterAdded(ModuleInputPointer input, ModuleParameter parameter)
        {
            // The parameter binds the input when its category is "Negation" or "CopyValue" and its
            // ParameterRelated contains the input's short name. A later match overwrites an
            // earlier binding.
            if (parameter.Category == "Negation" && parameter.ParameterRelated.Contains(input.SymbolShortName))
            {
                input.NegationParameter = parameter;
            }
            if (parameter.Category == "CopyValue" && parameter.ParameterRelated.Contains(input.SymbolShortName))
            {
                input.CopyValueParameter = parameter;
            }
        }

        protected virtual void OnOutputParameterAdded(ModuleOutput output, ModuleParameter parameter)
        {
            // Binding is by exact short-name equality with the output's OversamplingParameterName.
            if (output.OversamplingParameterName == parameter.SymbolShortName)
            {
                output.OversamplingParameter = parameter;
            }
        }
        #endregion Added

        #region Removed
        
        /// <inheritdoc />
        protected override void OnMemberRemoved(IEngineMember removed)
        {
            // Base handling runs first. ModuleMethod has no case here, so methods take only the
            // ModuleMember path.
            base.OnMemberRemoved(removed);
            switch (removed)
            {
                case ModuleInputPointer inpPtr:
                    OnInputPtrRemoved(inpPtr);
                    OnModuleMemberRemoved(inpPtr);
                    break;
                case ModuleParameter param:
                    OnParameterRemoved(param);
                    OnModuleMemberRemoved(param);
                    break;
                case ModuleDataArea area:
                    OnDataAreaRemoved(area);
                    OnModuleMemberRemoved(area);
                    break;
                case ModuleMember mem:
                    OnModuleMemberRemoved(mem);
                    break;
            }
        }
        void OnDataAreaRemoved(ModuleDataArea area)
        {
            // Reverses OnDataAreaAdded: the area's content handler and each current output's
            // handlers and oversampling binding are removed.
            area.ContentChanged -= DataArea_ContentChanged;
            foreach (var o in area.GetSubMember<ModuleOutput>())
            {
                o.IsLinkedChanged -= ModuleOutput_IsLinkedChanged;
                o.EngineAcquisitionOrder -= ModuleOutput_EngineAcquisitionOrder;
                o.OversamplingParameter = null;
            }
        }

        /// <summary>
        /// Specific module functions
        /// </summary>
        /// <param name="parameter"></param>
        void OnParameterRemoved(ModuleParameter parameter)
        {
            // Every reference to the removed parameter is cleared: negation and copy-value
            // bindings on direct input pointers, and oversampling bindings on outputs directly
            // inside data areas.
            if (parameter.Category == "Negation")
            {
                foreach (var m in this.SubMember.OfType<ModuleInputPointer>())
                {
                    if (m.NegationParameter == parameter)
                    {
                        m.NegationParameter = null;
                    }
                }
            }
            if (parameter.Category == "CopyValue")
            {
                foreach (var m in this.SubMember.OfType<ModuleInputPointer>())
                {
                    if (m.CopyValueParameter == parameter)
                    {
                        m.CopyValueParameter = null;
                    }
                }
            }
            foreach (var m in this.SubMember.OfType<ModuleDataArea>().SelectMany(x => x.SubMember.OfType<ModuleOutput>()))
            {
                if (m.OversamplingParameter == parameter)
                {
                    m.OversamplingParameter = null;
                }
            }

            // Its own effect list is cleared, and it is removed from every other parameter's list.
            parameter.ClearEffectedByItem();
            foreach (var m in SubMember.OfType<ModuleParameter>())
            {
                m.RemoveEffectedByItem(parameter);
            }
        }
        /// <summary>
        /// Specific module functions
        /// </summary>
        /// <param name="input"></param>
        void OnInputPtrRemoved(ModuleInputPointer input)
        {
            // Reverses OnInputPtrAdded so the pointer keeps no bindings and no longer reaches
            // Input_LinkChanged.
            input.NegationParameter = null;
            input.CopyValueParameter = null;
            input.LinkChanged -= Input_LinkChanged;
        }
        #endregion Removed

        #region Find
        /// <inheritdoc />
        public bool Find<T>(string symbolShortName, out T member) where T : ModuleMember
        {
            member = null;
            // Returns the first direct member of type T with that short name, in SubMember order.
            // When none matches, member is null and the result is false.
            foreach (var m in SubMember.OfType<T>())
            {
                if (m.SymbolShortName == symbolShortName)
                {
                    member = m;
                    return true;
                }
            }

            return false;
        }
        /// <inheritdoc />
        public bool FindParameter(string symbolName, out ModuleParameter parameter, bool subparaOnly = false)
        {
            // Two passes over the parameters and their direct sub-parameters: exact symbol-name
            // equality first, then a suffix match. Example: for "Gain" with parameters
            // "M.OffsetGain" and "M.Gain", no name is exactly "Gain", so the suffix pass returns
            // "M.OffsetGain" because it comes first. With subparaOnly true, top-level parameters
            // are never returned.
            foreach (var m in SubMember.OfType<ModuleParameter>())
            {
                if (!subparaOnly && m.SymbolName == symbolName)
                {
                    parameter = m;
                    return true;
                }
                foreach (var sm in m.SubMember.OfType<ModuleParameter>())
                {
                    if (sm.SymbolName == symbolName)
                    {
                        parameter = sm;
                        return true;
                    }
                }
            }
            foreach (var m in SubMember.OfType<ModuleParameter>())
            {
                if (!subparaOnly && m.SymbolName.EndsWith(symbolName))
                {
                    parameter = m;
                    return true;
                }
                foreach (var sm in m.SubMember.OfType<ModuleParameter>())
                {
                    if (sm.SymbolName.EndsWith(symbolName))
                    {
                        parameter = sm;
                        return true;
                    }
                }
            }
            parameter = null;
            return false;
        }

        /// <inheritdoc />
        public IEnumerable<ModuleMember> FindModuleMembers(IEnumerable<string> symbolShortNames)
        {
            // The dictionary is built on first enumeration because this is an iterator.
            // ToDictionary throws ArgumentException if two direct members share a short name.
            // Names with no member are skipped, and results follow the order of symbolShortNames.
            var membersDict = SubMember.OfType<ModuleMember>().ToDictionary(m => m.SymbolShortName);
            foreach (var s in symbolShortNames)
            {
                if (membersDict.ContainsKey(s))
                    yield return membersDict[s];
            }
        }

        /// <inheritdoc />
        public ModuleMember FindModuleMember(uint pid)
        {
            return FindModuleMember(pid, SubMember.OfType<ModuleMember>());
        }
        ModuleMember FindModuleMember(uint pid, IEnumerable<ModuleMember> moduleMember)
        {
            // Depth first: for an IMemberArea, its sub-members are searched before its own Pid is
            // compared, so a nested member with the same Pid wins over its area. Returns null when
            // nothing matches.
            foreach (var m in moduleMember)
            {
                if (m is IMemberArea subArea)
                {
                    var subMember = FindModuleMember(pid, subArea.GetSubMember<ModuleMember>());
                    if (subMember != null)
                    {
                        return subMember;
                    }
                }
                if (m.Pid == pid)
                {
                    return m;
                }

            }
            return null;
        }
        #endregion Find

        #region Additional ADS Symbols
        /// <inheritdoc />
        public void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port)
        {
            // Only data areas contribute symbols, each passing this module's Id along with the
            // port.
            foreach (var sm in SubMember.OfType<ModuleDataArea>())
            {
                sm.GenerateSymbolic(symGen, port, Id);
            }
        }
        #endregion Additional ADS Symbols
        #region Set transition
        /// <summary>
        /// A module is created ready for its parameters (SafeOp): the rule nodes write them right after creating it.
        /// </summary>
        private protected override ObjectState InitialState => ObjectState.SafeOp;

        /// <inheritdoc />
        protected override void OnAfterStateChange(StateTransition stateTrans)
        {

            if (stateTrans.IsSetSafeOp())
            {
                // Callbacks are requested on each transition into SafeOp, before the base class
                // handles the change.
                GetCallbacks();
            }

            base.OnAfterStateChange(stateTrans);
        }
        /// <summary>
        /// Delete all acquisitions
        /// </summary>
        void ClearAcquisitions()
        {
            // delete old acquisition
            foreach (var da in SubMember.OfType<ModuleDataArea>())
            {
                // Each data area drops its own acquisitions.
                da.ClearAcquisitions();
            }
        }
        #endregion Set transition
        #region Link

        public byte[] GetInitData()
        {
            // The base init data comes from the module manager and does not carry method-parameter
            // values; they are added by the append step.
            byte[] baseInitData = Env.ModuleManagerHelper.GetInitData(_Instance);
            return AppendMethodParameterValues(baseInitData);
        }

        private byte[] AppendMethodParameterValues(byte[] baseInitData)
        {
            var paramValues = new Dictionary<string, string>();
            // Collects every method parameter that currently has a value, keyed "Method.Param".
            foreach (ModuleMethod method in SubMember.OfType<ModuleMethod>())
            {
                foreach (ModuleMethodParameter param in method.MethodParameters.OfType<ModuleMethodParameter>())
                {
                    string key = method.Name + "." + param.Name;
                    object value = param.ReadValue();
                    if (value != null)
                    {
                        // Converting with the en-US culture stores 1.5 as "1.5" whatever the
                        // current culture is.
                        paramValues[key] = Convert.ToString(value, new CultureInfo("en-US"));
                    }
                }
            }

            // With no values, no suffix is added and the base data is returned as it is.
            if (paramValues.Count == 0)
            {
                return baseInitData;
            }

            var json = JsonConvert.SerializeObject(paramValues);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // The length counts UTF-8 bytes of the JSON, not characters.
            var lenBytes = BitConverter.GetBytes((uint)jsonBytes.Length);

            // Layout: base data, 4 marker bytes, 4 length bytes, JSON. Example: JSON {"Run.x":"1"}
            // is 13 bytes, so a 40-byte base grows to 40 + 4 + 4 + 13 = 61 bytes.
            var combined = new byte[baseInitData.Length + METHOD_PARAM_MAGIC.Length + 4 + jsonBytes.Length];
            Buffer.BlockCopy(baseInitData, 0, combined, 0, baseInitData.Length);
            Buffer.BlockCopy(METHOD_PARAM_MAGIC, 0, combined, baseInitData.Length, METHOD_PARAM_MAGIC.Length);
            Buffer.BlockCopy(lenBytes, 0, combined, baseInitData.Length + METHOD_PARAM_MAGIC.Length, 4);
            Buffer.BlockCopy(jsonBytes, 0, combined, baseInitData.Length + METHOD_PARAM_MAGIC.Length + 4, jsonBytes.Length);

            return combined;
        }

        internal static byte[] StripMethodParamSuffix(byte[] initData, out Dictionary<string, string> methodParamValues)
        {
            methodParamValues = null;
            // Any failed check returns the input unchanged, with methodParamValues null. Data
            // shorter than 12 bytes cannot hold the size field and header.
            if (initData == null || initData.Length < 12)
            {
                return initData;
            }

            // The first four bytes are read as a little-endian struct size. The base data is taken
            // to end 12 bytes after the struct, and the suffix to start there. Example: structSize
            // 20 gives a suffix start of 32.
            int structSize = initData[0] | initData[1] << 8 | initData[2] << 16 | initData[3] << 24;
            int dataOffsetAfterHeader = structSize + 12;

            // A negative or oversized struct size means no suffix can follow.
            if (dataOffsetAfterHeader < 0 || dataOffsetAfterHeader > initData.Length)
            {
                return initData;
            }

            int inputDataEnd = dataOffsetAfterHeader;
            int remaining = initData.Length - inputDataEnd;

            // At least 8 bytes (marker and length) must follow the base data.
            if (remaining < METHOD_PARAM_MAGIC.Length + 4)
            {
                return initData;
            }

            for (int i = 0; i < METHOD_PARAM_MAGIC.Length; i++)
            {
                if (initData[inputDataEnd + i] != METHOD_PARAM_MAGIC[i])
                {
                    return initData;
                }
            }

            int lenOffset = inputDataEnd + METHOD_PARAM_MAGIC.Length;
            // The JSON length is read little-endian, just after the marker.
            uint jsonLen = (uint)(initData[lenOffset] | initData[lenOffset + 1] << 8 | initData[lenOffset + 2] << 16 | initData[lenOffset + 3] << 24);
            int jsonOffset = lenOffset + 4;

            // jsonOffset is int and jsonLen is uint, so the sum is computed as long and cannot
            // wrap. Example: base end 32 gives marker 32..35, length 36..39 and JSON from 40, so a
            // length of 10 needs at least 50 bytes.
            if (jsonOffset + jsonLen > initData.Length)
            {
                return initData;
            }

            string json = Encoding.UTF8.GetString(initData, jsonOffset, (int)jsonLen);
            // Keys have the "Method.Param" form written by AppendMethodParameterValues.
            methodParamValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

            // Only the bytes before the marker are kept, so anything after the JSON is dropped as
            // well.
            byte[] stripped = new byte[inputDataEnd];
            Buffer.BlockCopy(initData, 0, stripped, 0, inputDataEnd);
            return stripped;
        }

        /// <summary>
        /// Filled by StripMethodParamSuffix in the constructor and read by InitMethods when it
        /// restores method parameter values.
        /// </summary>
        private Dictionary<string, string> _methodParamValues;

        #endregion Link
        #region GetHelper

        public void ActivateLinks() => this.ActivateLinksEx();

        public void DeactivateLinks() => this.DeactivateLinksEx();

        public void ClearOutVariableLinks() => this.ClearOutVariableLinksEx();
        
        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Only the first disposal with disposing true clears outgoing variable links and
            // detaches TaskIdChanged; the base Dispose is called in every case.
            if (disposing && !_Disposed)
            {
                ClearOutVariableLinks();
                if (MOC != null)
                {
                    MOC.TaskIdChanged -= Moc_TaskIdChanged;
                }
            }
            base.Dispose(disposing);
        }
        #endregion GetHelper
        #region IDataContext
        /// <summary>
        /// Stores the already acquired <see cref="IDataContext"/> of the submembers
        /// </summary>
        private protected List<IDataContext> _LinkedContexts;

        private void Input_LinkChanged(object? sender, LinkChangedEventArgs e)
        {
            if (sender is ModuleInputPointer inp)
            {
                // On unlink, every stored context that no input pointer, searched recursively,
                // still holds is removed. One change event is raised per removed context. Example:
                // A and B share context X and C holds Y; when C unlinks, Y is removed and X stays.
                if (inp.LinkedContext == null)
                {
                    IDataContext rmContext;
                    while((rmContext = _LinkedContexts.Except(InputLinkContexts).FirstOrDefault()) != null)
                    {
                        _LinkedContexts.Remove(rmContext);
                        RaiseLinkedContextsChanged();
                    }
                }
                else if (!_LinkedContexts.Contains(inp.LinkedContext))
                {
                    _LinkedContexts.Add(inp.LinkedContext);
                    RaiseLinkedContextsChanged();
                }
            }
        }

        /// <summary>
        /// Distinct non-null contexts of all input pointers at any depth, computed anew on each
        /// enumeration.
        /// </summary>
        private protected IEnumerable<IDataContext> InputLinkContexts => SubMemberRecursive.OfType<ModuleInputPointer>().Select(inp => inp.LinkedContext).Where(dc => dc != null).Distinct();

        /// <inheritdoc />
        public IEnumerable<IDataContext> LinkedContexts => _LinkedContexts.AsEnumerable();

        /// <inheritdoc />
        public event EventHandler LinkedContextsChanged;

        private protected void RaiseLinkedContextsChanged() => LinkedContextsChanged?.Invoke(this, EventArgs.Empty);
        #endregion IDataContext
        #region IPipelineInvoker
        /// <inheritdoc />
        public event EventHandler<InvokePipelineArgs> PipelineInvoke;

        /// <inheritdoc />
        public void InvokePipeline(PipelineInvokation reason, object arg = null)
        {
            // With no subscribers the invocation is dropped silently.
            PipelineInvoke?.Invoke(this, new InvokePipelineArgs(reason, arg));
        }


        /// <inheritdoc />
        public void InvokePipeline(params KeyValuePair<PipelineInvokation, object>[] args)
        {
            // notify pipeline of the event
            PipelineInvoke.Invoke(this, new InvokePipelineArgs(args));
        }

        void PipelineInvoker_PipelineInvoke(object sender, InvokePipelineArgs e)
        {
            // Re-raises another invoker's event with its original sender, not this module.
            PipelineInvoke?.Invoke(sender, e);
        }
        #endregion IPipelineInvoker

        #region IModuleReset
        /// <inheritdoc />
        public bool Implement_Reset { get; }
        /// <inheritdoc />
        public void Reset()
        {
            // reset module irregardless of the current status (no checks or phases)
            if (Implement_Reset)
                InvokePipeline(PipelineInvokation.Reset);
        }
        #endregion IModuleReset
        #region IModuleCallback
        /// <inheritdoc />
        public bool Implement_Callbacks { get; }

        /// <inheritdoc />
        public bool HasCallback => _Callbacks?.Count > 0;

        /// <inheritdoc />
        public bool HasCallbackInSubmember
        {
            // A never-set backing value reads as false.
            get => _HasCallbackInSubmember != null && _HasCallbackInSubmember.Value;
            set => _HasCallbackInSubmember = value;
        }
        private bool? _HasCallbackInSubmember = null;

        /// <inheritdoc />
        public IEnumerable<ICallback> Callbacks => _Callbacks;

        /// <inheritdoc />
        public int CallbackCount => _Callbacks.Count;

        /// <summary>
        /// Null until AddCallbacks runs and again after ClearCallbacks. It holds only the callbacks
        /// that no method or member claimed.
        /// </summary>
        List<SingleCallback> _Callbacks = null;

        /// <inheritdoc />
        public bool CallbacksInitialized => _Callbacks != null;

        internal void GetCallbacks()
        {
            if (Implement_Callbacks)
            {
                // A pipeline failure is reported as an error message and not rethrown, so the
                // state transition that calls this goes on.
                try
                {
                    InvokePipeline(PipelineInvokation.GetCallbacks);
                }
                catch (Exception e)
                {
                    RaiseMessage($"Failed to get callbacks for modules '{Name}' -> '{e.Message}'", MessageEventArgs.MessageType.Error);
                }
            }
        }

        internal void AddCallbacks(string callbacksJsn)
        {
            // Runs only while _Callbacks is null, so calling it again before ClearCallbacks does
            // nothing. Each deserialized ModuleCallback produces one SingleCallback per allowed
            // id.
            if (_Callbacks == null)
            {
                _Callbacks = new List<SingleCallback>();
                foreach (var cb in JsonConvert.DeserializeObject<List<ModuleCallback>>(callbacksJsn))
                {
                    foreach (var cbId in cb.AllowedIds)
                    {
                        var scb = new SingleCallback(cb, cbId);
                        scb.CallInvokation += Callback_CallInvokation;
                        // A method whose name begins the callback's display name is tried first,
                        // then the member whose Pid equals the id's IdxOffs.
                        ModuleMember m = FindModuleMethod(scb);
                        if (m == null)
                        {
                            m = FindModuleMember(cbId.IdxOffs);
                        }
                        if (m != null)
                        {
                            HasCallbackInSubmember = true;
                            // The member's invocation event is subscribed only for its first
                            // callback, so the handler is attached once per member however many
                            // callbacks it gets.
                            if (m.CallbackCount == 0)
                            {
                                m.CallbackInvokation += Callback_CallInvokation;
                            }
                            m.AddCallback(scb);
                            // An "OnLinkCallback" on an input pointer also refreshes the members
                            // named in its link callback results.
                            if (m is ModuleInputPointer inp && cb.Name == "OnLinkCallback")
                            {
                                inp.LinkCallbackCalled += Input_LinkCallbackCalled;
                            }
                        }
                        else
                        {
                            // Callbacks with no matching member stay at module level and count
                            // toward HasCallback.
                            _Callbacks.Add(scb);
                        }
                    }
                }
            }
        }

        ModuleMethod FindModuleMethod(SingleCallback callback)
        {
            // The first method in member order whose name is a prefix wins. Example: with methods
            // "Run" then "RunFast", display name "RunFast" is matched to "Run".
            var mm = this.SubMember.OfType<ModuleMethod>().FirstOrDefault(mm => callback.DisplayName.StartsWith(mm.Name));
            if (mm != null)
            {
                return mm;
            }
            return null;
        }
        private void Input_LinkCallbackCalled(object? sender, ValueEventArgs<List<string>> e)
        {
            if (!(sender is ModuleInputPointer inp))
                return;

            // Refreshes each member whose short name appears in the event's list; unknown names
            // are skipped.
            foreach (var m in FindModuleMembers(e.Value))
            {
                m.RaiseRefresh();
            }
        }
        private void Callback_CallInvokation(object? sender, EventArgs e)
        {
            // A single callback is passed to the pipeline by itself; a member passes its whole
            // callback collection.
            if (sender is ICallback cb)
            {
                InvokePipeline(PipelineInvokation.InvokeCallback, cb);
            }
            else if (sender is ModuleMember m)
            {
                InvokePipeline(PipelineInvokation.InvokeCallback, m.Callbacks);
            }
        }

        internal void ClearCallbacks()
        {
            // Unsubscribes and drops module-level callbacks; setting the list back to null makes
            // CallbacksInitialized false and lets AddCallbacks rebuild it.
            if (_Callbacks != null)
            {
                foreach (var cb in _Callbacks)
                {
                    cb.CallInvokation -= Callback_CallInvokation;
                }
                _Callbacks.Clear();
                _Callbacks = null;
            }
            // Member callbacks are cleared at any depth, with both the per-callback and per-member
            // handlers removed.
            foreach (var m in SubMemberRecursive.OfType<ModuleMember>().Where(m => m.HasCallback))
            {
                foreach (var sCb in m.Callbacks.OfType<SingleCallback>())
                {
                    sCb.CallInvokation -= Callback_CallInvokation;
                }
                m.CallbackInvokation -= Callback_CallInvokation;
                m.ClearCallbacks();
            }
            HasCallbackInSubmember = false;            
        }

        /// <inheritdoc />
        public IEnumerable<KeyValuePair<string, object>> CallbacksSumCall()
        {
            // Without module-level callbacks no invocation happens, and no results are returned
            // if callbacks were never loaded.
            if (HasCallback)
            {
                InvokePipeline(PipelineInvokation.InvokeCallback, Callbacks);
            }
            // Being an iterator, nothing runs until the result is enumerated. Results come only
            // from module-level callbacks, as pairs of result key and response.
            foreach (var cb in _Callbacks ?? new List<SingleCallback>())
            {
                foreach (var r in cb.Result)
                {
                    yield return new KeyValuePair<string, object>(r.Key, r.Value.Response);
                }
            }
        }
        #endregion IModuleCallback
    }
}
