using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// manages acquisition contexts
    /// </summary>
    internal class AdsContextHandler
    {
        /// <summary>
        /// This starts as the caller's limit and grows when more masks are handed out; it is never
        /// lowered.
        /// </summary>
        internal int _MaxMasks;

        private MaskMatch _BaseMatch;
        /// <summary>
        /// Masks in use, kept sorted ascending so that _Masks[i] == i up to the first gap.
        /// </summary>
        private List<uint> _Masks;
        private Dictionary<MaskMatch, SamplingContext> _SamplingContexts;
        private uint _PipelineId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsContextHandler"/> class.
        /// </summary>
        /// <param name="maxMasks">The maximum masks.</param>
        /// <param name="pipelineId">The pipeline identifier.</param>
        /// <param name="baseTick">The base tick.</param>
        internal AdsContextHandler(int maxMasks, uint pipelineId, long baseTick)
        {
            _MaxMasks = maxMasks;
            _Masks = new List<uint>(maxMasks);
            BaseTick = baseTick;

            // The pipeline's own origin and destination key holds the base context, and that
            // entry's cycle time tracks BaseTick.
            _BaseMatch = new MaskMatch(pipelineId, pipelineId);
            _SamplingContexts = new Dictionary<MaskMatch, SamplingContext>();
            _PipelineId = pipelineId;

            // tell the pipeline id to the outside world
            UpdateOrCreate(pipelineId, pipelineId, baseTick);
        }

        /// <summary>
        /// Gets the base tick.
        /// </summary>
        internal long BaseTick { get; private set; }

        /// <summary>
        /// Gets the base context.
        /// </summary>
        internal SamplingContext BaseContext => new SamplingContext(0, BaseTick, 0);

        /// <summary>
        /// Event that is raised when the <see cref="BaseTick" /> is changed.
        /// </summary>
        internal event EventHandler<ValueEventArgs<long>> BaseTickChanged;

        /// <summary>
        /// Event that is raised when the maximum number of masks is changed.
        /// </summary>
        internal event EventHandler<ValueEventArgs<int>> MaxMasksChanged;

        /// <summary>
        /// Gets the number of context
        /// </summary>
        internal int ContextCount => _Masks.Count;
        /// <summary>
        /// Updates or creates a sampling context based on the specified origin ID and cycle time.
        /// </summary>
        /// <param name="originId">The ID of the origin.</param>
        /// <param name="cycleTime">The cycle time of the sampling context.</param>
        /// <returns>The updated or created sampling context.</returns>
        internal SamplingContext UpdateOrCreate(uint originId, long cycleTime)
        {
            return UpdateOrCreate(originId, _PipelineId, cycleTime);
        }

        /// <summary>
        /// Updates or creates a sampling context based on the specified origin ID, destination ID, and cycle time.
        /// </summary>
        /// <param name="originId">The ID of the origin.</param>
        /// <param name="destinationId">The ID of the destination.</param>
        /// <param name="cycleTime">The cycle time of the sampling context.</param>
        /// <returns>The updated or created sampling context.</returns>
        internal SamplingContext UpdateOrCreate(long cycleTime, uint originId = uint.MaxValue, uint destinationId = uint.MaxValue)
        {
            // uint.MaxValue means "not given" and stands for the pipeline id, so a real id of
            // uint.MaxValue cannot be passed here.
            if (originId == uint.MaxValue)
            {
                originId = _PipelineId;
            }
            if (destinationId == uint.MaxValue)
            {
                destinationId = _PipelineId;
            }

            return UpdateOrCreate(originId, destinationId, cycleTime);
        }

        /// <summary>
        /// Updates or creates a sampling context based on the specified origin ID, destination ID, and cycle time.
        /// </summary>
        internal SamplingContext UpdateOrCreate(uint originId, uint destinationId, long cycleTime)
        {
            MaskMatch maskMatch = new MaskMatch(originId, destinationId);

            // try to update from existing
            if (_SamplingContexts.ContainsKey(maskMatch))
            {
                var existingContext = _SamplingContexts[maskMatch];

                // okay already set
                if (existingContext.CycleTime == cycleTime)
                {
                    return existingContext;
                }

                // A changed cycle time keeps both the mask and the base mask; only the cycle time
                // is replaced.
                var updateContext = new SamplingContext(existingContext.Mask, cycleTime, existingContext.BaseMask);
                _SamplingContexts[maskMatch] = updateContext;
                UpdateBaseTick();
                return updateContext;
            }

            // find free mask..
            uint nMask = FindFreeMask();

            // look up base mask..by origin of existing context
            uint baseMask = LookUpBaseMasksByOrigin(originId, nMask);

            // make new context
            var samplingContext = new SamplingContext(nMask, cycleTime, baseMask);
            _SamplingContexts.Add(maskMatch, samplingContext);

            UpdateBaseTick();

            return samplingContext;
        }

        /// <summary>
        /// Removes a sampling context based on the specified origin ID and destination ID.
        /// </summary>
        /// <param name="originId">The ID of the origin.</param>
        /// <param name="destinationId">The ID of the destination.</param>
        /// <returns>true if the sampling context was successfully removed; otherwise, false.</returns>
        internal bool Remove(uint originId, uint destinationId)
        {
            MaskMatch maskMatch = new MaskMatch(originId, destinationId);
            return Remove(maskMatch);
        }

        /// <summary>
        /// Removes a sampling context based on the specified mask match.
        /// </summary>
        /// <param name="maskMatch">The mask match.</param>
        /// <returns>true if the sampling context was successfully removed; otherwise, false.</returns>
        private bool Remove(MaskMatch maskMatch)
        {
            if (_SamplingContexts.ContainsKey(maskMatch))
            {
                var existingContext = _SamplingContexts[maskMatch];
                ReleaseMask(existingContext.Mask);
                _SamplingContexts.Remove(maskMatch);

                // Removing a context whose destination is not the pipeline may leave a pipeline
                // entry for that origin unused, so such entries are cleaned up.
                if (maskMatch.DestinationId != _PipelineId)
                {
                    CleanUp();
                }

                UpdateBaseTick();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes a sampling context based on the specified sampling context.
        /// </summary>
        /// <param name="samplingContext">The sampling context.</param>
        /// <returns>true if the sampling context was successfully removed; otherwise, false.</returns>
        internal bool Remove(SamplingContext samplingContext)
        {
            var mask = samplingContext.Mask;

            // An unknown mask returns false before FindIds, which would throw on a mask that has
            // no context.
            if (ReleaseMask(mask))
            {
                MaskMatch maskMatch = FindIds(samplingContext.Mask);
                _SamplingContexts.Remove(maskMatch);

                if (maskMatch.DestinationId != _PipelineId)
                {
                    CleanUp();
                }

                UpdateBaseTick();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the mask match for the specified mask.
        /// </summary>
        private MaskMatch FindIds(uint mask)
        {
            return _SamplingContexts.First(sc => sc.Value.Mask == mask).Key;
        }

        /// <summary>
        /// Finds a free mask.
        /// </summary>
        private uint FindFreeMask()
        {
            // This fills the lowest gap. Example: for masks {0,1,3}, index 2 differs from 3, so 2
            // is inserted and the list becomes {0,1,2,3}.
            uint mask = 0;
            for (int i = 0; i < _Masks.Count; i++)
            {
                if (i != _Masks[i])
                {
                    mask = (uint)i;
                    _Masks.Insert(i, mask);
                    return mask;
                }
            }
            mask = (uint)_Masks.Count;
            _Masks.Add(mask);

            // With no gap the list grows by one. Reaching the limit raises it to the new count, so
            // this never fails; it only raises MaxMasksChanged.
            if (mask >= _MaxMasks)
            {
                _MaxMasks = _Masks.Count;
                MaxMasksChanged?.Invoke(this, new ValueEventArgs<int>(_MaxMasks));
            }
            return mask;
        }

        private bool ReleaseMask(uint mask)
        {
            // The list is sorted and has no duplicates, so a mask m can sit at index m or lower.
            // The scan goes down from there and stops once it passes smaller values.
            for (int i = Math.Min(_Masks.Count - 1, (int)mask); i >= 0; i--)
            {
                if (_Masks[i] == mask)
                {
                    _Masks.RemoveAt(i);
                    return true;
                }
                else if (_Masks[i] < mask)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Updates the base tick.
        /// </summary>
        private void UpdateBaseTick()
        {
            long newBaseTick = FindBaseCycleTime();

            if (newBaseTick != BaseTick)
            {
                BaseTick = newBaseTick;
                // This assumes the base entry still exists; removing the pipeline's own key would
                // make this lookup throw.
                var samplingContext = _SamplingContexts[_BaseMatch];

                _SamplingContexts[_BaseMatch] = new SamplingContext(samplingContext.Mask, BaseTick, samplingContext.BaseMask);
                BaseTickChanged?.Invoke(this, new ValueEventArgs<long>(BaseTick));
            }
        }

        /// <summary>
        /// Finds the base cycle time of the Ads context handler.
        /// </summary>
        /// <returns>The base cycle time.</returns>
        private long FindBaseCycleTime()
        {
            // With only the base context present, the last tick is kept so the base tick never
            // falls to 0.
            if (_SamplingContexts.Count <= 1)
            {
                return BaseTick; // never set to 0
            }
            // The base tick is the greatest common divisor of all other cycle times. Example: 20
            // and 30 give a base tick of 10.
            return CycletimeHelper.CalculateGreatestCommonDevisor(GetCycletimesExceptBaseTime().ToList());
        }

        /// <summary>
        /// Gets the cycle times except for the base time.
        /// </summary>
        /// <returns>The cycle times except for the base time.</returns>
        private IEnumerable<long> GetCycletimesExceptBaseTime()
        {
            foreach (var match in _SamplingContexts.Keys)
            {
                if (!match.Equals(this._BaseMatch))
                {
                    yield return _SamplingContexts[match].CycleTime;
                }
            }
        }

        /// <summary>
        /// Look up context masks by destination.
        /// </summary>
        /// <param name="destinationId">The destination ID.</param>
        /// <returns>The context masks by destination.</returns>
        internal IEnumerable<ContextMaskId> LookUpContextMasksByDestination(uint destinationId)
        {
            foreach (var samplingContext in _SamplingContexts)
            {
                if (samplingContext.Key.DestinationId == destinationId)
                    yield return new ContextMaskId(samplingContext.Value.Mask, samplingContext.Key.OriginId);
            }
        }

        /// <summary>
        /// Looks up the base mask by origin ID within the AdsContextHandler.
        /// </summary>
        /// <param name="originId">The origin ID to look up.</param>
        /// <param name="fallback">The fallback value to return if the origin ID is not found.</param>
        /// <returns>The base mask associated with the specified origin ID, or the fallback value if the origin ID is not found.</returns>
        internal uint LookUpBaseMasksByOrigin(uint originId, uint fallback)
        {
            foreach (var sc in _SamplingContexts)
            {
                // A context whose destination is this origin passes its base mask on, so chained
                // contexts share one base.
                if (sc.Key.DestinationId == originId)
                {
                    var sc1 = sc.Value;
                    return sc1.BaseMask;
                }
            }
            foreach (var sc in _SamplingContexts)
            {
                if (sc.Key.OriginId == originId)
                {
                    var sc1 = sc.Value;
                    return sc1.Mask;
                }
            }

            return fallback;
        }

        internal void CleanUp()
        {
            // These are contexts from another origin that feed the pipeline; one is removed once
            // no context from that origin goes anywhere else.
            var pipeliner = _SamplingContexts.Keys.Where(k => k.DestinationId == _PipelineId && k.OriginId != _PipelineId).ToArray();
            for (int i = 0; i < pipeliner.Length; i++)
            {
                if (!_SamplingContexts.Keys.Any(k => k.DestinationId != _PipelineId && k.OriginId == pipeliner[i].OriginId))
                {
                    // Removal can run CleanUp again, but only when the destination is not the
                    // pipeline, and every key here has the pipeline as destination, so there is no
                    // recursion.
                    Remove(pipeliner[i]);
                }
            }
        }

        /// <summary>
        /// The mask match struct.
        /// </summary>
        readonly internal struct MaskMatch : IComparable<MaskMatch>
        {
            /// <summary>
            /// The destination id.
            /// </summary>
            internal readonly uint DestinationId;

            /// <summary>
            /// The origin id.
            /// </summary>
            internal readonly uint OriginId;

            /// <summary>
            /// Initializes a new instance of the <see cref="MaskMatch"/> struct.
            /// </summary>
            /// <param name="origin">The origin ID.</param>
            /// <param name="destination">The destination ID.</param>
            internal MaskMatch(uint origin, uint destination)
            {
                OriginId = origin;
                DestinationId = destination;
            }

            /// <summary>
            /// Compares the current instance with another object of the same type and returns an integer that indicates whether this instance precedes, follows, or occurs in the same position in the sort order as the other object.
            /// </summary>
            /// <param name="other">Am object to compare with this instance.</param>
            /// <returns>A value that indicates the relative order of the objects being compared.</returns>
            public int CompareTo(MaskMatch other)
            {
                if (other.OriginId == this.OriginId)
                {
                    return this.DestinationId.CompareTo(other.DestinationId);
                }
                return OriginId.CompareTo(other.OriginId);
            }
        }
    }

    /// <summary>
    /// manages acquisition contexts
    /// </summary>
    internal class AdsContextHandler_Simple
    {
        /// <summary>
        /// This is a view with a fixed destination; all state stays in the shared handler.
        /// </summary>
        private readonly AdsContextHandler _BaseHandler;
        private readonly uint _DestinaionId;

        public AdsContextHandler_Simple(AdsContextHandler baseHandler, uint destinaionId)
        {
            _BaseHandler = baseHandler;
            _DestinaionId = destinaionId;
        }


        public SamplingContext UpdateOrCreate(uint originId, long cycleTime)
        {
            return _BaseHandler.UpdateOrCreate(originId, _DestinaionId, cycleTime);
        }

        public long BaseTick => _BaseHandler.BaseTick;
        public SamplingContext BaseContext => _BaseHandler.BaseContext;

    }

    /// <summary>
    /// represents a mask id with a mask and an id
    /// </summary>
    readonly internal struct ContextMaskId
    {
        internal ContextMaskId(uint mask, uint id)
        {
            Mask = mask;
            Id = id;
        }

        internal readonly uint Id;
        internal readonly uint Mask;
    }
}
