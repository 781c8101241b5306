using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Content object of a virtual source; the base is given a frame size of 0 and the symbols
    /// start as an empty list.
    /// </summary>
    internal class MOC_InputSource_VirtualSource : MeasurementObjectContent<VirtualSourceHandler>
    {
        internal IEnumerable<Symbol> Symbols { get; private set; } = new List<Symbol>();

        internal MOC_InputSource_VirtualSource(uint virtualSourceFlags, uint timeSourceOid, uint timeSourceType, uint samplesPerBuffer, long startTime, long cycleTime) : base(0)
        {
            this.VirtualSourceFlags = virtualSourceFlags;
            this.TimeSourceOid = timeSourceOid;
            this.TimeSourceType = timeSourceType;
            this.SamplesPerBuffer = samplesPerBuffer;
            this.StartTime = startTime;
            this.CycleTime = cycleTime;
            // The title carries only the flags, so two virtual sources with equal flags share a
            // title.
            this.Title = $"VirtualSourceHandler_{this.VirtualSourceFlags}";
        }

        /// <summary>
        /// The virtual source flags
        /// </summary>
        internal uint VirtualSourceFlags { get; private set; }
        /// <summary>
        /// The oid of the time source
        /// </summary>
        internal uint TimeSourceOid { get; private set; }
        /// <summary>
        /// The required time source type - either ADS_SYMBOLUPLOAD_SYSTEMTIME or ADS_SYMBOLUPLOAD_COPLIKATIME
        /// </summary>
        internal uint TimeSourceType { get; private set; }
        /// <summary>
        /// The number of samples per buffer
        /// </summary>
        internal uint SamplesPerBuffer { get; private set; }
        /// <summary>
        /// The start time
        /// </summary>
        internal long StartTime { get; private set; }
        /// <summary>
        /// The cycle time
        /// </summary>
        internal long CycleTime { get; private set; }

        /// <summary>
        /// Build the payload for the object creation indication
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        private protected override VirtualSourceHandler BuildCreationPayload(Environment env)
        {
            // The symbols are copied into a fresh payload collection each time the payload is
            // built.
            PayloadCollection<Symbol> payloadSymbols = new ();
            payloadSymbols.AddRange(this.Symbols);
          
            return new VirtualSourceHandler()
            {
                VirtualSrcFlags = this.VirtualSourceFlags,
                TimeSourceOid = this.TimeSourceOid,
                TimeSourceType = this.TimeSourceType,
                SamplesPerBuffer = this.SamplesPerBuffer,
                StartTime = this.StartTime,
                CycleTime = this.CycleTime,
                Symbols = payloadSymbols
            };
        }

        /// <summary>
        /// Create the object on one of the runtime instances
        /// </summary>
        /// <param name="env"></param>
        /// <param name="initialState"></param>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            CreateVirtualSourceHandlerIndication indication = new CreateVirtualSourceHandlerIndication(this.CreationPayload)
            {
                TaskId = 0,
                Name = this.Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateVirtualSourceHandler(indication);
        }

        /// <summary>
        /// Set the symbols for this virtual source
        /// </summary>
        /// <param name="symbols"></param>
        /// <param name="env"></param>
        internal void SetSymbols(IEnumerable<Symbol> symbols, Environment env)
        {
            // An empty symbol set is ignored, so the previous symbols stay and no configuration
            // update is sent.
            if (symbols.Any())
            {
                // The sequence is stored as given and enumerated again when the payload is built.
                this.Symbols = symbols;
                this.UpdateConfig(env);
            }
        }

    }
}
