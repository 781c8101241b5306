/*
 * Holds the configuration of a remote data context: source id, sampling, time shift, FIFO exponent
 * (starting at 12), image size and dynamic symbol count. These values form the payload sent
 * through the runtime client's CreateDataContext, named by Title and given the converted initial
 * state. Each setter ignores an unchanged value; otherwise it calls SetPreOp, stores the value and
 * flags PendingConfigUpdate. Status and error are read from the runtime only once Id is non-zero.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Content of DataContext
    /// </summary>
    internal class MOC_DataContext : MeasurementObjectContent<TwinCAT.Measurement.Server.Client.DataContext>
    {
        internal MOC_DataContext(uint sourceId, DataSampling samplingRate, long timeshift)
           : base(0)
        {
            SourceId = sourceId;
            SamplingRate = samplingRate;
            TimeShift = timeshift;
            Title = $"DataContext_{SourceId}({ SamplingRate})";
        }

        internal uint SourceId { get; private protected set; }

        internal DataSampling SamplingRate { get; private protected set; }

        internal uint ImageSize { get; private protected set; }

        internal uint DynamicSymbols { get; private protected set; }

        internal uint FiFoExp { get; private protected set; } = 12;

        internal long TimeShift { get; private protected set; }

        /// <summary>
        /// Built from the current property values, so any change made before creation is part of
        /// the payload.
        /// </summary>
        private protected override TwinCAT.Measurement.Server.Client.DataContext BuildCreationPayload(Environment env)
        {
            return new TwinCAT.Measurement.Server.Client.DataContext
            {
                InputOid = SourceId, 
                SamplingType = (uint)SamplingRate.Type,
                SamplingFactor = SamplingRate.Factor,
                TimeShift = TimeShift,
                FifoExp = FiFoExp,
                ImageSize = ImageSize,
                DynSymbolCnt = DynamicSymbols
            };
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {

          
            CreateDataContextIndication _createInd = new CreateDataContextIndication(this.CreationPayload)
            {
                Name = Title,
                ObjectState = ObjectStateConverter.ToClientState( initialState)
            };

            return env.RuntimeClient.CreateDataContext(_createInd);
        }

        /// <summary>
        /// An Id of 0 returns the default status without a runtime call; ReadError likewise returns
        /// 0.
        /// </summary>
        internal DataContextStatus ReadStatus(Environment env)
        {
            if (Id != 0)
                return env.RuntimeClient.ReadDataContextStatus(Id);
            return default;
        }

        internal int ReadError(Environment env)
        {
            if (Id != 0)
                return env.RuntimeClient.ReadObjectError(Id);
            return 0;
        }


        /// <summary>
        /// SetPreOp is called before the value is stored, and the change is then marked pending.
        /// </summary>
        internal void SetContextSize(uint fifoExp, Environment env)
        {
            if (this.FiFoExp == fifoExp)
                return;
            SetPreOp(env);
            this.FiFoExp = fifoExp;
            this.PendingConfigUpdate = true;
        }

        internal void SetImageSize(uint imageSize, Environment env)
        {
            if (ImageSize == imageSize)
                return;

            SetPreOp(env);
            this.ImageSize = imageSize;
            this.PendingConfigUpdate = true;
        }

        internal void SetDynamicSymbols(uint dynamicSymbols, Environment env)
        {
            if (DynamicSymbols == dynamicSymbols)
                return;

            SetPreOp(env);
            this.DynamicSymbols = dynamicSymbols;
            this.PendingConfigUpdate = true;
        }

        internal void SetTimeShift(long timeShift, Environment env)
        {
            if (TimeShift == timeShift)
                return;

            SetPreOp(env);
            this.TimeShift = timeShift;
            this.PendingConfigUpdate = true;
        }




    }
}
