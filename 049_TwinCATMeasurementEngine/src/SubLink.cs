/*
 * Link that addresses one element of an array source. Index holds the element's position in each
 * dimension and IndexRange the size of each dimension; IndexRange starts from the source's
 * ArrayLength. Setting either property to a different array raises its change event. Write narrows
 * the requested size and offset to that single element, and IsValidSize checks the sink against
 * one element's size.
 */
using System;
using System.IO;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class SubLink : Link, ISubLink
    {
        private long[] _Index;
        private long[] _IndexRange;

        internal SubLink(
            Environment env,
            IDataPointerSource_Internal source,
            IModuleInputPointer_Internal sink,
            long[] index)
            : base(env, source, sink)
        {
            _IndexRange = source.ArrayLength;
            // With no index given, a zero array of the same rank selects the first element.
            _Index = index ?? (new long[_IndexRange.Length]);
        }

        public long[] Index
        {
            get => _Index;
            set
            {
                // Compares array references: assigning a new array with equal contents still
                // raises IndexChanged, while editing the current array in place raises nothing.
                if (value != _Index)
                {
                    _Index = value;
                    OnIndexChanged();
                }
            }
        }

        public event EventHandler IndexChanged;

        void OnIndexChanged()
        {
            IndexChanged?.Invoke(this, new EventArgs());
        }

        public long[] IndexRange
        {
            get => _IndexRange;
            set
            {
                if (value != _IndexRange)
                {
                    _IndexRange = value;
                    OnIndexRangeChanged();
                }
            }
        }

        public event EventHandler IndexRangeChanged;

        private void OnIndexRangeChanged()
        {
            IndexRangeChanged?.Invoke(this, new EventArgs());
        }

        public override void Write(BinaryWriter writer, uint otcid, uint adi, uint offs, uint size)
        {
            // Example: size 40 with 4 sub-symbols becomes 10 per element, and linear index 2 moves
            // the offset by 20.
            if (Source.NumSubSymbols > 0)
            {
                size /= (uint)Source.NumSubSymbols;
                offs += size * (uint)GetLinearIndex();
            }

            base.Write(writer, otcid, adi, offs, size);
        }

        /// <summary>
        /// Row-major position: IndexRange {3,4} with Index {1,2} gives (0*3+1)*4+2 = 6. Nulls or
        /// differing lengths give 0, which is the first element.
        /// </summary>
        private long GetLinearIndex()
        {
            if (IndexRange != null && Index != null && IndexRange.Length == Index.Length)
            {
                long linearIndex = 0;
                for (int i = 0; i < Index.Length; i++)
                {
                    linearIndex *= IndexRange[i];
                    linearIndex += Index[i];
                }

                return linearIndex;
            }
            else
            {
                return 0;
            }
        }

        protected override bool IsValidSize()
        {
            // An "Image" sink always passes. Otherwise the sink's dynamic size must equal one
            // element, SourceByteSize divided by NumSubSymbols, or the whole source when there are
            // no sub-symbols.
            if (Sink.Category == "Image")
            {
                return true;
            }
            else if (Source.NumSubSymbols > 0)
            {
                return Sink.DynamicDataSize == SourceByteSize / Source.NumSubSymbols;
            }
            else
            {
                return Sink.DynamicDataSize == SourceByteSize;
            }
        }
    }
}
