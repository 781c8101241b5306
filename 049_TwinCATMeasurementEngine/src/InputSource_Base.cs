/*
 * Base for external input sources, in two layers. The generic layer binds a typed configuration
 * and creates the content object (MOC) that represents the source at the runtime. The non-generic
 * layer manages inputs, attached data contexts, frame sizing and the state sequence. Inputs are
 * first looked up by configuration equality, and only on a miss does the derived DueCreateInput
 * build a new one. Start moves linked data contexts to SafeOp, then the source to Op, then the
 * contexts to Op; Stop resets the contexts before the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Engine.Helper;
using TwinCAT.Measurement.Server.Client;
namespace TwinCAT.Measurement.Engine
{
    abstract class InputSource_Base<TConfig> : InputSource_Base, IExternalSource<TConfig> where TConfig : InputSourceConfig_Base
    {

        internal InputSource_Base(Environment env, TConfig config) : 
            base(env, config) 
        {
            // Config is assigned before InitMOC because derived CreateMOC implementations build
            // the content object from Config.
            Config = config;

            try
            {
                if (Config != null) InitMOC(true);
            }
            catch (AdsErrorException ex) when (ex.IsLicenseError())
            {
                Env.LogError($"Failed to initialize {GetType().Name}. ('{ex.ErrorCode}': '{ex.Message}')");
                InitMOC(false);
            }

            // lookup Timeline
            TimelineInput = FindOrCreateInput(InputConfiguration_Base.Timeline_Config);
        }
        public TConfig Config { get; private protected set; }
        internal override InputSourceConfig_Base ConfigBase => Config;

        /// <summary>
        /// Ignored while the source is in Op. Otherwise the content object is reconfigured first,
        /// then a changed cycle time is pushed to every data context, and only then is Config
        /// replaced.
        /// </summary>
        public void Update(TConfig config)
        {
            if (State == ObjectState.Op)
            {
                return;
            }

            if (MOC is IMOC_InputSource<TConfig> moc)
            {
                moc.Update(Env, config);
            }

            // Compared against the old Config, which is replaced afterwards.
            if (config.CycleTime != Config.CycleTime)
            {
                _CycleTime = config.CycleTime; 
                foreach (var dc in DataContextObjects)
                {
                    dc.UpdateBaseCycleTime(_CycleTime);
                }
            }
            Config = config;
        }
    }

    abstract class InputSource_Base : Source_Base<Input_ExternalSource>, IExternalSource
    {
        /// <summary>
        /// Copied from the config at construction. It is kept as a field so that Update can change
        /// it and CycleTime reflects the new value.
        /// </summary>
        protected long _CycleTime;

        internal InputSource_Base(Environment env, InputSourceConfig_Base config) :
                    base(env, config.Title, config.TimeCapacity, config.TimeShift)
        {
            _CycleTime = config.CycleTime;
        }

        public IEnumerable<IExternalInput> Inputs => InputsContent.SubMember.OfType<IExternalInput>();

        internal override long CycleTime => _CycleTime;

        public IExternalInput Timeline => TimelineInput;

        internal abstract InputSourceConfig_Base ConfigBase { get; }

        private const uint MIN_FRAME_SIZE = 64;
        private const uint MIN_FRAMES_BUFFER = 2;

        private protected abstract Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig);

        protected virtual uint DefaultFrameSamples => 512;
        protected virtual uint MaxFrameSamples => 1024;
        /// <summary>
        /// Caps the data-context-based value at MaxFrameSamples (1024 by default). For example, a
        /// derived 700 stays 700 and a derived 3000 becomes 1024.
        /// </summary>
        protected uint DetermFrameSamples()
        {
            return Math.Min(GetMaxSamplesFromDataContexts(), MaxFrameSamples);
        }

        /// <summary>
        /// Takes the smallest FIFO size over all data contexts and usually halves it, which leaves
        /// room for two frames. Small FIFOs are handled separately. Worked values: minimum FIFO
        /// 1000 gives 500, 100 gives 64, and 40 stays 40. With no contexts, DefaultFrameSamples
        /// (512) is used.
        /// </summary>
        private uint GetMaxSamplesFromDataContexts()
        {
            if (!DataContextObjects.Any())
            {
                return DefaultFrameSamples;
            }

            var maxSamples = DataContextObjects.Select(dc => dc.GetMinFifoSize()).Min();

            if (maxSamples < MIN_FRAME_SIZE)
            {
                return maxSamples;
            }
            
            if (maxSamples < (2 * MIN_FRAME_SIZE))
            {
                return MIN_FRAME_SIZE;
            }
            
            return maxSamples / 2;
        }

        /// <summary>
        /// Only on the transition to Op is the frame size recomputed from the current data contexts
        /// and sent to frame-based content objects. This way contexts added since the last start
        /// are taken into account.
        /// </summary>
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetOp())
            {
                if (MOC is IMOC_InputSource_Frame mocFrame)
                {
                    var samples = DetermFrameSamples();
                    mocFrame.UpdateSamplesPerFrame(samples, Env);
                }
            }
        }

        /// <summary>
        /// Only DataContext members can be attached to a source; any other member throws
        /// ArgumentException before the base sees it.
        /// </summary>
        public override void Add(IEngineMember add)
        {
            if (!(add is DataContext))
            {
                throw new ArgumentException("Invalid type for parameter add. Not derived from DataContext!");
            }
            base.Add(add);
        }

        /// <summary>
        /// Add an input to the input source and apply a specific download sampling.
        /// </summary>
        /// <param name="inputConfig">The input configuration.</param>
        /// <param name="sampling">The download sampling for this data.</param>
        public IExternalInput CreateInput(InputConfiguration_Base inputConfig, DataSampling sampling)
        {
            var input = FindOrCreateInput(inputConfig);
            return CreateInput(input, sampling);
        }

        public IExternalInput CreateInput(InputConfiguration_Base inputConfig)
        {
            return FindOrCreateInput(inputConfig);
        }

        /// <summary>
        /// Matching uses InputConfiguration_Base equality on type name, name and comment; the data
        /// type description is not compared. Repeated calls with equal configs therefore return the
        /// same input. Failures are reported through Errorhandler and rethrown wrapped in an
        /// EngineException.
        /// </summary>
        private protected Input_ExternalSource FindOrCreateInput(InputConfiguration_Base inputConfig)
        {
            try
            {
                var inp = InputsContent.SubMember.FirstOrDefault(inp => inp.InputConfig == inputConfig);
                if (inp is null)
                {
                    inp = DueCreateInput(inputConfig);
                    AddInputToList(inp);
                }
                return inp;
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("Create Input on config " + inputConfig.Name + " failed.", ex);
                Errorhandler(engEx);
                throw engEx;
            }
        }


        /// <summary>
        /// Failures, including an input that is not an Input_ExternalSource and so fails the cast,
        /// are reported through Errorhandler and returned as false rather than thrown.
        /// </summary>
        public virtual bool RemoveInput(IExternalInput input)
        {
            try
            {
                base.RemoveInput((Input_ExternalSource)input);
                return true;
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("Remove input " + input.Name + " failed.", ex);
                Errorhandler(engEx);
                return false;
            }
        }

        /// <summary>
        /// An unlinked source counts as started and returns true. Exceptions are turned into an
        /// error message and a false result.
        /// </summary>
        public virtual bool Start()
        {
            try
            {
                if (!IsLinked)
                {
                    return true;
                }

                if (State != ObjectState.Op)
                {
                    // Each linked context in Op is reset before SetSafeOp, so every linked context
                    // reaches SafeOp before the source itself enters Op.
                    foreach (var dc in DataContextObjects)
                    {
                        if (dc.IsLinked)
                        {
                            if (dc.State == ObjectState.Op)
                            {
                                dc.ResetSafeOp();
                            }
                            dc.SetSafeOp();
                        }
                    }
                    SetOp();
                }

                // This runs even when the source was already in Op, so contexts linked after an
                // earlier Start are also brought to Op.
                foreach (var dc in DataContextObjects)
                {
                    if (dc.IsLinked)
                    {
                        dc.SetOp();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                RaiseMessage($"Failed to start inputsource '{Name}': {ex.Message}.", MessageEventArgs.MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Contexts go back to SafeOp before the source, which is the reverse of the order Start
        /// uses.
        /// </summary>
        public void Stop()
        {
            foreach (var dc in DataContextObjects)
            {
                dc.ResetAllToSafeOp();
            }
            ResetSafeOp();
        }

        /// <summary>
        /// Returns default StreamStatus when the content object does not report status or the read
        /// fails. Errors go to Errorhandler and are not thrown to the caller.
        /// </summary>
        public StreamStatus GetStreamStatus()
        {
            try
            {
                if (MOC is IMOC_StreamStatus mocStatus)
                {
                    return mocStatus.ReadStreamStatus(Env);
                }
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("'GetStreamStatus' on " + Name + " failed: " + ex.Message, ex);
                Errorhandler(engEx);
            }
            return default(StreamStatus);
        }


        /// <summary>
        /// Returns 0 both when no status-capable content object exists and when the read fails.
        /// </summary>
        public int ReadError()
        {
            try
            {
                if (MOC is IMOC_StreamStatus mocStatus)
                {
                    return mocStatus.ReadError(Env);
                }
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("'ReadError' on " + Name + " failed: " + ex.Message, ex);
                Errorhandler(engEx);
            }
            return 0;
        }

        /// <summary>
        /// Checks if the member is removeable.
        /// </summary>
        public override void ValidateRemove()
        {
            // A linked source may be removed only if every input reports IsRemoveable. Any linked
            // data context also blocks removal. The base checks run last.
            if (IsLinked)
            {
                var linkedInputs = InputsContent.SubMember.Where(inp => inp.IsRemoveable == false);
                if (linkedInputs.Any())
                {
                    // throw exception  
                    throw new EngineException_IsLinked("Member is still linked!");
                }
            }
            // check all dataContexts
            foreach (var dc in DataContextObjects)
            {
                if (dc.IsLinked)
                {
                    // throw exception  
                    throw new EngineException_IsLinked("DataContext '" + dc.Name + "' is still linked!");
                }
            }

            base.ValidateRemove();
        }
    }
}
