/*
 * Describes array shapes as a read-only list of per-dimension lengths, with optional lower bounds
 * and an element product computed once at construction, and converts them into per-dimension info
 * objects. ArrayDimensions is built from a raw length array, from a single length by implicit
 * conversion, or from type-system array info followed by inherited base dimensions. ToArrayInfos
 * turns it into TcIoTArrayInfo entries, and TcIoTArrayInfoCollection.CreateIndexString renders
 * such entries as a range string. A default ArrayDimensions holds no arrays, so its members check
 * for null before using them.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// A value type containing the dimensions of a multidimensional array.
    /// </summary>
    public struct ArrayDimensions : IList<uint>
    {
        /// <summary>
        /// Single-dimension shape used by the implicit conversion, so the element count is simply
        /// the length itself.
        /// </summary>
        private ArrayDimensions(uint arrayLength)
        {
            this._Dimensions = new uint[1];
            this._Dimensions[0] = arrayLength;
            _LowerBounds = null;
            TotalElementCount = arrayLength;
            IsJacked = false;
        }

        public ArrayDimensions(uint[] dimensions, bool isJacked = false)
        {
            // A null input leaves the shape empty and forces IsJacked to false, whatever the
            // caller passed.
            this._Dimensions = null;
            _LowerBounds = null;
            IsJacked = false;
            if (dimensions != null)
            {
                // The input is copied, so later changes to the caller's array do not alter this
                // shape.
                this._Dimensions = new uint[dimensions.Length];
                System.Array.Copy(dimensions, this._Dimensions, dimensions.Length);
                IsJacked = isJacked;
            }

            TotalElementCount = CalculateTotalElementCount(_Dimensions);
        }

        /// <summary>
        /// The type-system dimensions come first and the base dimensions are appended after them,
        /// e.g. infos with 3 and 4 elements plus base {5} give {3, 4, 5} and a total of 60.
        /// </summary>
        internal ArrayDimensions(ITcArrayInfoCollection arrayInfos, ArrayDimensions baseDimensions = default)
        {
            _Dimensions = new uint[arrayInfos.Size + baseDimensions.Count];
            _LowerBounds = new int[arrayInfos.Size + baseDimensions.Count];
            IsJacked = false;
            if (baseDimensions.Count > 0)
            {
                Array.Copy(baseDimensions._Dimensions, 0, _Dimensions, _Dimensions.Length - baseDimensions.Count, baseDimensions.Count);
                // If the base carries no lower bounds, its slots keep the default 0.
                if (baseDimensions._LowerBounds != null)
                {
                    Array.Copy(baseDimensions._LowerBounds, 0, _LowerBounds, _LowerBounds.Length - baseDimensions.Count, baseDimensions.Count);
                }
                // Any appended base dimensions mark the shape as IsJacked, which later gives each
                // dimension its own level in ToArrayInfos.
                IsJacked = true;
            }

            for (int i = 0; i < arrayInfos.Size; i++)
            {
                _Dimensions[i] = arrayInfos[i].Elements;
                _LowerBounds[i] = arrayInfos[i].LowerBound;
            }

            TotalElementCount = CalculateTotalElementCount(_Dimensions);
        }

        /// <summary>
        /// Zero converts to the default value (no dimensions, total 0) instead of a one-dimensional
        /// shape of length 0.
        /// </summary>
        public static implicit operator ArrayDimensions(uint arrayLength)
        {
            if (arrayLength == 0)
            {
                return default;
            }

            return new ArrayDimensions(arrayLength);
        }

        /// <summary>
        /// Product of all lengths, fixed at construction; 0 for a default or empty shape.
        /// </summary>
        public uint TotalElementCount { get; }

        public int Count
        {

            get { return (this._Dimensions != null) ? this._Dimensions.Length : 0; }

        }


        /// <summary>
        /// True both for a default value (null array) and for one built from a zero-length array.
        /// </summary>
        public bool IsEmpty { get { return this._Dimensions == null || this._Dimensions.Length == 0; } }

        public bool IsReadOnly => true;

        public uint this[int index]
        {

            get
            {
                // A default value has no array, so it is reported as out of range instead of
                // failing on null.
                if (this._Dimensions == null)
                {
                    throw new IndexOutOfRangeException();
                }

                return this._Dimensions[index];
            }

            set { throw new InvalidOperationException("ArrayDimensions are readonly."); }

        }

        /// <summary>
        /// Lower bounds exist only when built from type-system array info; otherwise this throws,
        /// so check HasLowerBounds first.
        /// </summary>
        public int GetLowerBound(int index)
        {
            if (_LowerBounds == null)
            {
                throw new IndexOutOfRangeException();
            }
            return this._LowerBounds[index];
        }

        public bool HasLowerBounds()
        {
            return _LowerBounds != null;
        }

        public IEnumerator<uint> GetEnumerator()
        {
            // EmptyBuffer is used when no dimensions are held, so a default value can still be
            // enumerated.
            return new ArrayEnumerator<uint>(this._Dimensions ?? FrameworkHandler.EmptyBuffer<uint>());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Multiplies the lengths from startDimension to the end in uint arithmetic, e.g. {2, 3, 4}
        /// from 1 gives 3 * 4 = 12; a null array or an out-of-range start gives 0.
        /// </summary>
        private static uint CalculateTotalElementCount(uint[] dimensions, int startDimension = 0)
        {
            if (dimensions == null || dimensions.Length <= startDimension || startDimension < 0)
            {
                return 0;
            }

            uint totalCount = dimensions[startDimension];
            for (int i = startDimension + 1; i < dimensions.Length; i++)
            {
                totalCount *= dimensions[i];
            }

            return totalCount;
        }

        public uint CalculateElementCount(int startDimension)
        {
            return CalculateTotalElementCount(this._Dimensions, startDimension);
        }

        /// <summary>
        /// Advances a zero-based index like an odometer, last dimension fastest: with {2, 3}, {0,
        /// 2} becomes {1, 0}, and {1, 2} rolls over to {0, 0}. A length mismatch leaves the index
        /// unchanged.
        /// </summary>
        public void ExtendIndex(ref int[] actualIndex)
        {
            if (this._Dimensions == null || actualIndex.Length != this._Dimensions.Length)
            {
                return;
            }

            for (int i = this._Dimensions.Length - 1; i >= 0; i--)
            {
                if (ExtendIndex(ref actualIndex, i))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true when this dimension advanced without rolling over, which ends the carry;
        /// false means it reset to 0 and the next dimension to the left must be incremented.
        /// </summary>
        private bool ExtendIndex(ref int[] actualIndex, int currentDimension)
        {
            actualIndex[currentDimension]++;
            if (actualIndex[currentDimension] == this._Dimensions[currentDimension])
            {
                actualIndex[currentDimension] = 0;
                return false;
            }
            return true;
        }

        public void CopyTo(uint[] array, int arrayIndex)
        {
            // Returning early keeps a null array from reaching Array.Copy.
            if (Count == 0)
            {
                return;
            }

            Array.Copy(this._Dimensions, 0, array, arrayIndex, this._Dimensions.Length);
        }

        public override string ToString()
        {
            if (IsEmpty)
            {
                return "Empty";
            }

            // Lengths are joined with commas, e.g. "3, 4".
            return string.Join(", ", this._Dimensions);
        }

        public TcIoTArrayInfo[] ToArrayInfos()
        {
            if (Count == 0)
            {
                return FrameworkHandler.EmptyBuffer<TcIoTArrayInfo>();
            }

            var arrayInfos = new TcIoTArrayInfo[this._Dimensions.Length];
            for (int i = 0; i < this._Dimensions.Length; i++)
            {
                // Levels are the dimension position for an IsJacked shape and all 0 otherwise;
                // start indexes are 0, so stored lower bounds are not carried over. Equal levels
                // are later joined with commas, and differing levels become nested "OF ARRAY"
                // ranges.
                arrayInfos[i] = new TcIoTArrayInfo((uint)(IsJacked ? i : 0), this._Dimensions[i]);
            }

            return arrayInfos;
        }

        public int[] ToIntDimensions()
        {
            if (this._Dimensions == null)
            {
                return FrameworkHandler.EmptyBuffer<int>();
            }

            var intDims = new int[this._Dimensions.Length];
            // Copies bits unchanged, 4 bytes per uint, so a length above int.MaxValue comes out
            // negative.
            Buffer.BlockCopy(this._Dimensions, 0, intDims, 0, this._Dimensions.Length * 4);
            return intDims;


        }



        int IList<uint>.IndexOf(uint item)
        {
            // Count is 0 for a default value, so the loop never touches the null array.
            for (int i = 0; i < Count; i++)
            {
                if (this._Dimensions[i] == item)
                {
                    return i;
                }
            }
            return -1;
        }


        void IList<uint>.Insert(int index, uint item)
        {
            throw new InvalidOperationException("ArrayDimensions are readonly.");
        }

        void IList<uint>.RemoveAt(int index)
        {
            throw new InvalidOperationException("ArrayDimensions are readonly.");
        }

        bool ICollection<uint>.Contains(uint item)
        {
            return ((IList<uint>)this).IndexOf(item) >= 0;
        }


        void ICollection<uint>.Clear()
        {
            throw new InvalidOperationException("ArrayDimensions are readonly.");
        }

        void ICollection<uint>.Add(uint item)
        {
            throw new InvalidOperationException("ArrayDimensions are readonly.");
        }

        bool ICollection<uint>.Remove(uint item)
        {
            throw new InvalidOperationException("ArrayDimensions are readonly.");
        }

        /// <summary>
        /// Set from the public constructor's flag when dimensions are given, or when base
        /// dimensions are appended; it controls the levels produced by ToArrayInfos.
        /// </summary>
        public readonly bool IsJacked;
        /// <summary>
        /// Null for a default value; otherwise a private array that this struct alone holds.
        /// </summary>
        private uint[] _Dimensions;
        /// <summary>
        /// Only the type-system constructor fills this, with one entry per dimension.
        /// </summary>
        private int[] _LowerBounds;
    }

    /// <summary>
    /// Starts before the first element; once the end is reached MoveNext keeps returning false, and
    /// Current keeps yielding the last element.
    /// </summary>
    internal class ArrayEnumerator<T> : IEnumerator<T>
    {
        private readonly T[] _Values;
        private int _Index;
        public ArrayEnumerator(T[] values)
        {
            _Index = -1;
            _Values = values;
        }

        public T Current
        {
            get
            {
                // Reading Current before the first MoveNext, or on an empty array, throws.
                if (_Index < 0)
                {
                    throw new InvalidOperationException("Enumeration not started.");
                }
                return _Values[_Index];
            }
        }

        object IEnumerator.Current => Current;

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            if (_Index < _Values.Length - 1)
            {
                _Index++;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            _Index = -1;
        }
    }

    /// <summary>
    /// Holds one dimension's nesting level, element count and lower index.
    /// </summary>
    public class TcIoTArrayInfo
    {
        /// <summary>
        /// the arary level
        /// </summary>
        uint _level;

        /// <summary>
        /// number of elements
        /// </summary>
        uint _elements;

        /// <summary>
        /// lower index
        /// </summary>
        int _startIndex;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="level"></param>
        /// <param name="elements"></param>
        public TcIoTArrayInfo(uint level, uint elements) : this(level, elements, 0) { }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="level"></param>
        /// <param name="elements"></param>
        /// <param name="startIndex"></param>
        public TcIoTArrayInfo(uint level, uint elements, int startIndex)
        {
            Level = level;
            Elements = elements;
            StartIndex = startIndex;
        }

        /// <summary>
        /// the arary level
        /// </summary>
        public uint Level
        {
            get
            {
                return _level;
            }
            set
            {
                if (_level != value)
                {
                    _level = value;
                }
            }
        }

        /// <summary>
        /// number of elements
        /// </summary>
        public uint Elements
        {
            get
            {
                return _elements;
            }
            set
            {
                if (_elements != value)
                {
                    _elements = value;
                }
            }
        }

        /// <summary>
        /// lower index
        /// </summary>
        public int StartIndex
        {
            get
            {
                return _startIndex;
            }
            set
            {
                if (_startIndex != value)
                {
                    _startIndex = value;
                }
            }
        }

        public string CreateIndexString()
        {
            // int plus uint is computed as long, so there is no wraparound: start 1 with 10
            // elements gives "1..10", and 0 elements from start 0 gives "0..-1".
            return $"{StartIndex}..{StartIndex + Elements - 1}";
        }
    }

    public class TcIoTArrayInfoCollection : IList<TcIoTArrayInfo>
    {
        private List<TcIoTArrayInfo> elements;

        public TcIoTArrayInfoCollection()
        {
            elements = new List<TcIoTArrayInfo>();
        }

        public TcIoTArrayInfoCollection(IEnumerable<TcIoTArrayInfo> arrayInfos) : this()
        {
            elements.AddRange(arrayInfos);
        }

        /// <summary>
        /// Level is 0 for every entry when singleLevel is set, otherwise the entry's position;
        /// dimensionstartIndex must hold at least as many entries as dimensionLength.
        /// </summary>
        public TcIoTArrayInfoCollection(uint[] dimensionLength, int[] dimensionstartIndex, bool singleLevel) : this()
        {
            for (uint i = 0; i < dimensionLength.Length; i++)
            {
                Add(new TcIoTArrayInfo(singleLevel ? 0 : i, dimensionLength[i], dimensionstartIndex[i]));
            }
        }

        /// <summary>
        /// Every start index is 0 and all entries share one level, so they render as
        /// comma-separated ranges.
        /// </summary>
        public TcIoTArrayInfoCollection(params uint[] dimensionLength) : this(dimensionLength, new int[dimensionLength.Length], true)
        { }

        public string CreateIndexString()
        {
            var sb = new System.Text.StringBuilder();
            // An empty collection throws here, because the first element is read before the loop
            // starts.
            var lastLevel = elements[0].Level;
            var skipComma = true;
            for (int i = 0; i < elements.Count; i++)
            {
                // A change of level starts a nested array: levels {0, 1} with 3 and 4 elements
                // give "0..2] OF ARRAY [0..3", while equal levels give "0..2,0..3". No outer
                // brackets are added.
                if (elements[i].Level != lastLevel)
                {
                    sb.Append("] OF ARRAY [");
                    lastLevel = elements[i].Level;
                }
                else if (!skipComma)
                {
                    sb.Append(',');
                }
                sb.Append(elements[i].CreateIndexString());
                skipComma = false;
            }
            return sb.ToString();

        }

        public int Count => elements.Count();

        /// <summary>
        /// Unlike ArrayDimensions, this list can be changed through every IList member.
        /// </summary>
        public bool IsReadOnly => false;

        public TcIoTArrayInfo this[int index]
        {
            get => elements[index];
            set => elements[index] = value;
        }

        public void Add(TcIoTArrayInfo item)
        {
            elements.Add(item);
        }

        public void Clear()
        {
            elements.Clear();
        }

        public bool Contains(TcIoTArrayInfo item)
        {
            return elements.Contains(item);
        }

        public void CopyTo(TcIoTArrayInfo[] array, int arrayIndex)
        {
            elements.CopyTo(array, arrayIndex);
        }

        public IEnumerator<TcIoTArrayInfo> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        public int IndexOf(TcIoTArrayInfo item)
        {
            return elements.IndexOf(item);
        }

        public void Insert(int index, TcIoTArrayInfo item)
        {
            elements.Insert(index, item);
        }

        public bool Remove(TcIoTArrayInfo item)
        {
            return elements.Remove(item);
        }

        public void RemoveAt(int index)
        {
            elements.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return elements.GetEnumerator();
        }
    }
}
