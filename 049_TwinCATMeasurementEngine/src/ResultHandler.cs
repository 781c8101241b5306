using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Handles measurement data from an attached task, processes it and passes it to one or more <see cref="ToDataViewSink">Data Viewers</see>
    /// </summary>
    /// <remarks>Links between processing objects (<see cref="ResultHandler"/> followed by <see cref="ToDataViewSink"/>) are performed via the 
    /// Output/Input relations of the instances. These instances contain one or more IEC data types to be modelled separately using TwinCAT.
    /// The <see cref="ResultHandler"/> forms a container for independent signal inputs</remarks>
    internal class ResultHandler : Source_Base<Input_ResultHandler>, IResultHandler
    {
        private protected long _CycleTime;
        /// <summary>
        /// The timeline input is created after the server object so it becomes the first entry of
        /// the input list; a null timeline leaves TimelineInput null.
        /// </summary>
        internal ResultHandler(Environment env, ResultHandlerConfig config, long cycleTime, Input_Mapping timeline)
            : base(env, config.Title, config.TimeCapacity, config.TimeShift)
        {
            Config = config;
            _CycleTime = cycleTime;
            // Without a config no server object is initialised.
            if (Config != null)
            {
                InitMOC(initNow: true);
            }

            TimelineInput = FindOrCreateInput(timeline);
        }

        internal ResultHandlerConfig Config { get; private protected set; }
        private MOC_ResultHandler ResultHandler_MOC => (MOC_ResultHandler)MOC;
        public IEnumerable<IResultHandlerInput> Inputs => InputsContent.SubMember.OfType<IResultHandlerInput>();
        internal override long CycleTime => _CycleTime;

        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_ResultHandler(Config);
        }

        /// <summary>
        /// Exe before State changes to SafeOP
        /// Updates the InputSignalDef list of the <see cref="Handler_Base"/> to the current input list. 
        /// Adds/Changed symbols on the runtime server handler. 
        /// </summary>
        /// <param name="stateTrans"></param>
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetSafeOp())
            {
                RefreshSymbols(Env);
            }
        }
        /// <summary>
        /// Config must hold the new symbols before the server object is updated, so SetSymbols has
        /// to run first.
        /// </summary>
        private void RefreshSymbols(Environment env)
        {
            SetSymbols();
            ResultHandler_MOC.RefreshSymbols(env);
        }

        /// <summary>
        /// Lazy: AreaSize is reset and symbols are built only when the sequence is enumerated, not
        /// when it is assigned.
        /// </summary>
        private IEnumerable<Symbol> InputSymbols()
        {
            AreaSize = 0;
            foreach (Input_ResultHandler inp in InputsContent.SubMember)
            {
                yield return inp.CreateConfigSymbol();
            }
        }

        private protected virtual void SetSymbols()
        {
            // Stores the unevaluated sequence, so each enumeration rebuilds the symbols from the
            // inputs present at that time.
            Config.Symbols = InputSymbols();
        }

        #region Container implementation       

        public override void Add(IEngineMember add)
        {
            // Only DataContext members are accepted, which is narrower than the ContextContainer
            // check in the base.
            if (add is not DataContext) { throw new ArgumentException("Invalid type for parameter add. Not derived from DataContext!"); }
            base.Add(add);
        }
        #endregion

        #region IInputExternalSourceContainer implementation
        internal IResultHandlerInput CreateInput(IDataPointerSource_Internal inputSource, DataSampling sampling)
        {
            Input_ResultHandler input = FindOrCreateInput(inputSource);
            return base.CreateInput(input, sampling);
        }
        #endregion

        #region IViewSource Members  
        /// <summary>
        /// Returns the existing input whose root matches the source, so linking the same source
        /// twice reuses one input.
        /// </summary>
        private protected Input_ResultHandler FindOrCreateInput(IDataPointerSource_Internal inputSource)
        {
            try
            {
                // A null source gives a null input, which is how a missing timeline is
                // represented.
                if (inputSource == null) { return null; }
                Input_ResultHandler vs_inp = (from inp in InputsContent.SubMember where inp.RootInput == inputSource select inp).FirstOrDefault();

                if (vs_inp == null)
                {
                    vs_inp = new Input_ResultHandler(Env, inputSource, this);
                    AddInputToList(vs_inp);
                }
                return vs_inp;
            }
            catch (Exception ex)
            {
                Exception iex = new Exception($"Create Input on source {inputSource.Name} failed.", ex);
                Errorhandler(iex);
                throw iex;
            }
        }
        /// <summary>
        /// The custom symbol name is not used here; every link is sampled at normal rate.
        /// </summary>
        public void AddLink(IDataPointerSource_Internal source, string customSymbolName)
        {
            CreateInput(source, DataSampling.Normal);
        }

        public void RemoveLink(IDataPointerSource_Internal source)
        {
            Input_ResultHandler vs_input = (from inp in InputsContent.SubMember where inp.RootInput == source select inp).FirstOrDefault();
            if (vs_input != null)
            {
                RemoveInput(vs_input);
            }
        }

        /// <summary>
        /// Walks backwards because RemoveLink shrinks the collection being indexed.
        /// </summary>
        public void ClearLinks()
        {
            for (int j = InputsContent.Count - 1; j >= 0; j--)
            {
                IDataPointerSource_Internal rootInput = InputsContent.SubMember.ElementAt(j).RootInput as IDataPointerSource_Internal;
                if (rootInput != null)
                {
                    RemoveLink(rootInput);
                }
            }
        }
        #endregion

        /// <summary>
        /// Setzt den internen Timeline-Input
        /// Es lassen sich Inputs auch ohne Timeline verwenden, dabei wird jedoch keine timeline bereitgestellt.
        /// Ist eine Timeline vorhanden, wird diese zu jedem Buffer hinzugefügt. Ansonsten wird eine Timestamp auf dem Server verwendet.
        /// </summary>
        /// <param name="timeline"></param>
        public void SetTimeline(Input_Mapping timeline)
        {
            // The timeline cannot be swapped while in Op.
            if (State == ObjectState.Op) { return; }
            if (TimelineInput != null) { RemoveInput(TimelineInput); }
            TimelineInput = FindOrCreateInput(timeline);
        }
    }
}
