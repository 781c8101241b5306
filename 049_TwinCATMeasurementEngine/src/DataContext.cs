/*
 * Client-side model of a remote data context that keeps the Input_Context inputs for one input
 * source and sampling rate. It sizes the remote process image, dynamic symbol count and FIFO depth
 * to fit those inputs. Adding an input configures it against the MOC's current image size or
 * dynamic symbol slots, and grows them only while the remote object is not in Op. A link counter
 * follows each input's IsLinked changes and decides whether the context may be removed. Just
 * before SafeOp the FIFO exponent is recomputed from image size and TimeCapacity, and inputs can
 * move between contexts without raising InputsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Client side presentation of a remote data context
    /// </summary>
    internal class DataContext : EngineContainer<MOC_DataContext>, IInputBaseContainer, IControlEngineObject, ILinkableSourceContainer
    {

        /// <summary>
        /// The name is built from the source id in hex, the sampling rate and the cycle time in ms.
        /// ContextContainer refers to this object when it is itself a container, and stays null
        /// otherwise unless the other constructor sets it.
        /// </summary>
        private protected DataContext(Environment env, uint inSourceId, DataSampling samplingRate, long cycleTime, uint timeCapacity, long timeShift)
            : base(env, $"DataContext_x{inSourceId:x}({samplingRate}:{TwinCAT.Measurement.Server.Client.Helper.TimeHelper.DcBaseToMs(cycleTime)}ms)")
        {
            this._InSourceId = inSourceId;
            this.SamplingRate = samplingRate;
            this.CycleTime = cycleTime;
            this.TimeCapacity = timeCapacity;
            this.TimeShift = timeShift;

            this.InputsContent = new EngineMemberCollection<Input_Context>();
            this.InitMOC(false);
            this.ContextContainer = this as ContextContainer;
        }

        /// <summary>
        /// A sub-context takes every setting, including the source id, from its container and
        /// records it as its owner.
        /// </summary>
        internal DataContext(ContextContainer container)
        : this(container.Env, container._InSourceId, container.SamplingRate, container.CycleTime, container.TimeCapacity, container.TimeShift)
        {
            ContextContainer = container;
        }

        private protected EngineMemberCollection<Input_Context> InputsContent { get; }
        private protected uint _InSourceId;
        /// <summary>
        /// _AreaSize sums the byte sizes of the configured fixed-size inputs. _DynamicSymbols
        /// counts the configured dynamic-size inputs, and AppendDynamicSymbol caps it at 10.
        /// </summary>
        private protected long _AreaSize;
        private protected uint _DynamicSymbols = 0;
        private long _CycleTime;
        private long _TimeShift;



        public DataSampling SamplingRate { get; private protected set; }

        public event EventHandler<ContentChangedEventArgs> InputsChanged;

        /// <summary>
        /// Local value of sample time
        /// </summary>
        public long CycleTime
        {
            // Raises PropertyChanged only on a real change; unlike TimeShift, the value is not
            // pushed to the MOC.
            get => _CycleTime; set
            {
                if (_CycleTime != value)
                {
                    _CycleTime = value;
                    OnCycleTimeChanged();
                }
            }
        }

        private void OnCycleTimeChanged() => base.RaisePropertyChanged(nameof(this.CycleTime));

        public uint TimeCapacity { get; private protected set; }

        public long TimeShift
        {
            get => _TimeShift;
            set
            {
                if (_TimeShift != value)
                {
                    _TimeShift = value;
                    OnTimeShiftChanged();
                }
            }
        }

        /// <summary>
        /// Sends the new shift to the MOC, which drops to PreOp and flags a pending update; does
        /// nothing without a MOC.
        /// </summary>
        private void OnTimeShiftChanged() => MOC?.SetTimeShift(this.TimeShift, this.Env);

        public virtual IEnumerable<IExternalInput> Inputs
        {
            // Yields null entries for inputs whose root input is not an IExternalInput.
            get { return InputsContent.SubMember.Select(ic => ic.RootInput as IExternalInput); }
        }

        internal virtual IEnumerable<Input_Context> Input_Bases
        {
            get { return InputsContent.SubMember; }
        }

        public virtual bool IsLinked
        {
            get { return this._LinkCounter != 0; }
        }

        /// <summary>
        /// Removable when no input is linked, or when every input is a non-null timeline. A context
        /// whose only linked input is its timeline can still be removed.
        /// </summary>
        internal bool IsRemoveable
        {
            get
            {
                if (this._LinkCounter == 0)
                    return true;
                else return this.Inputs.All(ic => ic != null && ic.IsTimeline);
            }
        }

        internal ContextContainer ContextContainer { get; private set; }

        /// <summary>
        /// Exceptions go to Errorhandler instead of propagating; with no MOC or a failed read, the
        /// default status is returned.
        /// </summary>
        internal DataContextStatus ReadOwnStatus()
        {
            try
            {
                if (this.MOC != null)
                    return this.MOC.ReadStatus(this.Env);
            }
            catch (Exception ex)
            {
                this.Errorhandler(new EngineException($"'GetStatus' on {this.Name} failed: {ex.Message}", ex));
            }
            return default;

        }

        internal int ReadOwnError()
        {
            try
            {
                if (this.MOC != null)
                    return this.MOC.ReadError(this.Env);
            }
            catch (Exception ex)
            {
                this.Errorhandler(new EngineException($"'ReadError' on {this.Name} failed: {ex.Message}", ex));
            }
            return 0;
        }

        internal virtual void UpdateBaseCycleTime(long cycleTime)
        {
            this.CycleTime = SamplingRate.ComputeCycleTime(cycleTime);
        }

        internal virtual Input_Context AddInput(IInputExternalSource srcInput)
        {
            return this.FindOrCreateInput(srcInput);
        }

        /// <summary>
        /// Matching on BaseInput reuses an input already built on the same source, so repeated adds
        /// do not duplicate it. Oversampling contexts use Input_ContextOversampling for everything
        /// except the timeline. The method returns null without listing the input when
        /// ConfigureInput rejects it.
        /// </summary>
        private protected Input_Context FindOrCreateInput(IInputExternalSource srcInput)
        {
            Input_Context _isb = this.InputsContent.SubMember.FirstOrDefault(isb => isb.BaseInput == srcInput);
            if (_isb == null)
            {
                if (this.SamplingRate.Type != DataSamplingType.Oversampling || srcInput.IsTimeline)
                    _isb = new Input_Context(this.Env, srcInput, this);
                else
                    _isb = new Input_ContextOversampling(this.Env, srcInput, this);

                if (!this.ConfigureInput(_isb))
                    return null;
                AddInputToList(_isb, raiseEvent : true);

            }
            return _isb;
        }

        /// <summary>
        /// _LinkCounter counts listed inputs that are currently linked. An input that is already
        /// linked counts at once, and later changes arrive through Input_IsLinkedChanged.
        /// RemoveInputFromList mirrors this and unsubscribes, so the old context's counter stops
        /// following the input.
        /// </summary>
        protected void AddInputToList(Input_Context input, bool raiseEvent)
        {
            InputsContent.Add(input);
            input.IsLinkedChanged += Input_IsLinkedChanged;
            if (input.IsLinked)
                this._LinkCounter++;
            if (raiseEvent)
                this.InputsChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(input));
        }
        protected void RemoveInputFromList(Input_Context input, bool raiseEvent)
        {
            InputsContent.Remove(input);
            input.IsLinkedChanged -= Input_IsLinkedChanged;
            if (input.IsLinked)
                this._LinkCounter--;
            if (raiseEvent)
                this.InputsChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(input));
        }



        /// <summary>
        /// Takes inputs from the front of the list until it is empty and hands each to the target
        /// with events suppressed; MoveInput throws if the target cannot configure an input.
        /// </summary>
        protected internal void Move(DataContext target)
        {
            if (target == null) return;
            Input_Context _input;
            while ((_input = this.InputsContent.SubMember.FirstOrDefault()) != null)
            {
                this.RemoveInputFromList(_input,raiseEvent: false);
                target.MoveInput(_input);
            }
        }

        /// <summary>
        /// An input the target already lists is skipped, so it is neither counted nor configured
        /// twice.
        /// </summary>
        private protected void MoveInput(Input_Context input)
        {
            if (this.InputsContent.SubMember.Contains(input))
                return;

            this.AddInputToList(input, raiseEvent: false);
            if (!this.ConfigureInput(input))
                throw new EngineException($"Configure moved input '{input.Name}' failed.");
        }



        /// <summary>
        /// An input named "Timeline" of type ULINT needs no image space. Dynamic-size inputs take a
        /// dynamic symbol slot, and all others add their ByteSize to the area.
        /// </summary>
        private bool ConfigureInput(Input_Context input)
        {
            if (input.SymbolName == "Timeline" && input.TypeName == "ULINT")
                return true;

            if (input.IsDynamicSize)
                return this.AppendDynamicSymbol();
            else 
            return this.AppendByteSize(input.ByteSize);
        }

        /// <summary>
        /// Slots up to MOC.DynamicSymbols are taken without contacting the remote side. Beyond that
        /// the count grows and is sent through SetDynamicSymbols, which is refused while the remote
        /// object is in Op. Ten is a hard limit.
        /// </summary>
        private bool AppendDynamicSymbol()
        {
            if (this._DynamicSymbols == 10)
                return false;

            if (this._DynamicSymbols < this.MOC.DynamicSymbols)
            {
                this._DynamicSymbols++;
                return true;
            }
            else
            {
                if (MOC.State == ObjectState.Op)
                    return false;
                this._DynamicSymbols++;
                this.SetDynamicSymbols();
                return true;
            }
        }

        /// <summary>
        /// Example: with _AreaSize 60, MOC.ImageSize 64 and byteSize 8, the sum 68 exceeds 64. That
        /// is refused in Op; otherwise 68 goes to SetImageSize, which rounds it with ICeiling at
        /// step 64 before sending.
        /// </summary>
        private bool AppendByteSize(long byteSize)
        {
            var _areaSize = this._AreaSize + byteSize;
            if (_areaSize <= this.MOC.ImageSize)
            {
                this._AreaSize = _areaSize;
                return true;
            }
            else
            {
                if (MOC.State == ObjectState.Op)
                    return false;
                this.SetImageSize(_areaSize);
                this._AreaSize = _areaSize;
                return true;
            }
        }

        /// <summary>
        /// Looks up the context input by its BaseInput, the source input, and not by identity.
        /// Remove then raises InputsChanged and unregisters the input from its base.
        /// </summary>
        public virtual bool RemoveInput(Input_Base remInput)
        {
            var _isb = this.InputsContent.SubMember.FirstOrDefault(isb => isb.BaseInput == remInput);
            if (_isb != null)
            {
                this.Remove(_isb);
                return true;
            }
            return false;
        }

        public void Remove(IInputBase input)
        {
            if ((input is Input_Context _input) && InputsContent.SubMember.Contains(_input))
            {
                this.RemoveInputFromList(_input, raiseEvent: true);
                _input.UnregisterOnBase();
            }
        }

        private protected override MOC_DataContext CreateMOC()
        {
            return new MOC_DataContext(this._InSourceId,this.SamplingRate, this.TimeShift);
        }



        /// <summary>
        /// If no size was ever sent and there are no dynamic symbols, the image size is set from
        /// _AreaSize first; a zero image then gives exponent 8. Otherwise exponent =
        /// floor(log2(0x800000 / ImageSize)) using integer division, e.g. ImageSize 1024 gives 8192
        /// and exponent 13. Samples for TimeCapacity, e.g. 1000 at 1 ms, give floor(log2 1000) = 9,
        /// which raises a smaller exponent. Above 14 a warning is raised and 14 is used. The result
        /// is clamped to 3..14, and to at most 8 with dynamic symbols.
        /// </summary>
        internal void SetContextSize()
        {
            if (this.MOC.ImageSize == 0 && this.MOC.DynamicSymbols == 0)
                this.SetImageSize(this._AreaSize);

            if (this.MOC.ImageSize == 0)
            {
                this.MOC.SetContextSize(8, this.Env);
                return;
            }

            var _fifoExp = Convert.ToUInt32(Math.Floor(Math.Log(0x800000 / this.MOC.ImageSize, 2)));

            var _timeSamples = TimeHelper.DcBaseToMs( this.SamplingRate.ComputeCycleTime( CycleTime));
            if (_timeSamples > 0)
            {
                var _msSamples = this.TimeCapacity / _timeSamples;
                if (_msSamples > 0)
                {
                    var _msExp = Convert.ToUInt32(Math.Floor(Math.Log(_msSamples, 2)));
                    if (_msExp > 14)
                    {
                        this.RaiseMessage(new MessageEventArgs($"TimeCapacity for DataContext '{this.Name}' is to big. Using max context size instead.", MessageEventArgs.MessageType.Warning));
                        _fifoExp = 14;
                    }
                    else if (_fifoExp < _msExp) 
                        _fifoExp = _msExp;
                    
                }
            }
            if(_fifoExp < 3)
                _fifoExp = 3;
            else if(_fifoExp > 8 && this.MOC.DynamicSymbols > 0)
                _fifoExp = 8;
            else if (_fifoExp > 14)
                _fifoExp = 14;

            this.MOC.SetContextSize(_fifoExp, this.Env);
        }

        /// <summary>
        /// 2^FiFoExp entries, defaulting to exponent 12, i.e. 4096, without a MOC; oversampling
        /// divides by the factor, e.g. factor 4 gives 1024.
        /// </summary>
        internal uint GetFifoSize()
        {
            var _fifoExp = MOC?.FiFoExp ?? 12;
                var _size = (uint) Math.Pow(2, _fifoExp);
            if (this.SamplingRate.Type == DataSamplingType.Oversampling)
                _size /= this.SamplingRate.Factor;
            return _size;
        }


        /// <summary>
        /// Convert.ToUInt32 throws OverflowException if the rounded size exceeds the uint range.
        /// </summary>
        internal void SetImageSize(long size)
        {
            size = CycletimeHelper.ICeiling(size, 64);
            this.MOC.SetImageSize(Convert.ToUInt32(size), this.Env);
        }

        internal void SetDynamicSymbols()
        {
            this.MOC.SetDynamicSymbols(this._DynamicSymbols, this.Env);
        }

        /// <summary>
        /// Runs before entering SafeOp, so the remote object gets the updated FIFO and image size
        /// before it runs.
        /// </summary>
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetSafeOp())
            {
                this.SetContextSize();
            }
        }

        private uint _LinkCounter;
        /// <summary>
        /// One handler serves every listed input and adjusts the counter by each input's new
        /// IsLinked value.
        /// </summary>
        private void Input_IsLinkedChanged(object sender, EventArgs e)
        {
            if(sender is Input_Context m)
            {
                if (m.IsLinked)
                    this._LinkCounter++;
                else
                    this._LinkCounter--;
            }
        }

        /// <summary>
        /// Checks own inputs only; ContextContainer overrides this to include sub-contexts.
        /// </summary>
        public virtual bool Contains(IInputBase input)
        {
            return this.InputsContent.SubMember.Contains(input);
        }

        private protected void RaiseInputsChanged(ContentChangedEventArgs e)
        {
            this.InputsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Blocks removal with EngineException_IsLinked while IsRemoveable is false, before the
        /// base checks run.
        /// </summary>
        public override void ValidateRemove()
        {
            if (!this.IsRemoveable)
                throw new EngineException_IsLinked("Member is still linked!");
            base.ValidateRemove();
        }

    }
}
