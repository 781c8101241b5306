namespace TwinCAT.IoT.Communication
{
    using System;
    using TwinCAT.IoT.Communication.Stream;

    /// <summary>
    /// Exposes the base class for concrete value extractors.
    /// </summary>
    /// <typeparam name="T">The type of the value to be extracted.</typeparam>
    abstract class OffsetValueExtractor<T> : BaseOffsetValueExtractor, IValueExtractor<T>
    {
        /// <summary>
        /// Gets the size of <see cref="T"/> in bytes.
        /// </summary>
        public abstract int Size { get; }

        /// <summary>
        /// Byte length of the whole value: Size times the total element count for arrays, e.g. a
        /// 3x4 array of 2-byte elements gives 24; for a scalar it is just Size.
        /// </summary>
        public int SampleSize
        {
            get
            {
                if (!this.ArrayDimensions.IsEmpty)
                {
                    return (int)ArrayDimensions.TotalElementCount * this.Size;
                }
                else
                {
                    return this.Size;
                }
            }
        }

        /// <summary>
        /// Performs the actual extraction of the value from the sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset where the value is located.</param>
        /// <returns>The extracted value.</returns>
        protected abstract T ExtractSingle(byte[] rawSample, int offset);


        /// <summary>
        /// Performs the actual conversion of the value to a array of bytes.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>The extracted value in a byte Array.</returns>
        protected abstract byte[] ToByteArray(T value);


        /// <summary>
        /// Returns the value of the variable based on the provided sample.
        /// </summary>
        /// <param name="sample">The <see cref="TcIoTBinaryStreamSample"/>.</param>
        /// <returns>The value of the variable</returns>
        public override object ReadValue(TcIoTBinaryStreamSample sample)
        {
            return this.Extract(sample.SampleData);
        }

        /// <summary>
        /// Extracts the value from the sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <returns>The value.</returns>
        public override object Extract(byte[] rawSample)
        {
            // Checks that Offset plus SampleSize fits in the sample before any element is read, so
            // a short sample fails here instead of part way through an array.
            this.ValidateSampleSize(rawSample, this.Offset, this.SampleSize);
            return this._Extract(rawSample, this.Offset);
        }

        public T ExtractTyped(byte[] rawSample)
        {
            this.ValidateSampleSize(rawSample, this.Offset, this.SampleSize);
            if (!this.ArrayDimensions.IsEmpty)
            {
                // ExtractTyped serves scalars only; array-shaped extractors must use
                // ExtractTypedArray.
                throw new Exception("Cannot extract single value from array.");
            }
            return this.ExtractSingle(rawSample, this.Offset, this.RelativeBitOffset);
        }

        public T[] ExtractTypedArray(byte[] rawSample)
        {
            this.ValidateSampleSize(rawSample, this.Offset, this.SampleSize);
            if (this.ArrayDimensions.IsEmpty)
            {
                throw new Exception("Cannot extract array value from single value.");
            }
            // Reads all elements as one flat row, whatever the number of dimensions.
            return this.ExtractSingleDimensionalArray(rawSample, this.Offset, this.ArrayDimensions.TotalElementCount);
        }

        protected object _Extract(byte[] rawSample, int offset)
        {
            if (!this.ArrayDimensions.IsEmpty)
            {
                // Arrays return object because their shape depends on ArrayDimensions: a flat T[],
                // a rectangular array or a nested jagged array.
                return this.ExtractArray(rawSample, offset);
            }
            else
            {
                return this.ExtractSingle(rawSample, offset, this.RelativeBitOffset);
            }
        }

        protected object ExtractArray(byte[] rawSample, int offset)
        {
            // seperator for 1 dimensional and multi dimensional arrays.
            // 1 Dimensional arrays can be extracted in one pass.
            if (this.ArrayDimensions.Count == 1)
            {
                // One dimension needs no index bookkeeping, so elements are read in a single
                // sequential pass.
                return this.ExtractSingleDimensionalArray(rawSample, offset, this.ArrayDimensions.TotalElementCount);
            }
            else
            {
                return this.ExtractMultidimensionalArray(rawSample, offset);
            }
        }

        private T[] ExtractSingleDimensionalArray(byte[] rawSample, int offset, uint arrayLength)
        {
            var arrValue = new T[arrayLength];
            for (var i = 0; i < arrayLength; i++)
            {
                arrValue[i] = this.ExtractSingle(rawSample, offset + (i * this.Size), this.RelativeBitOffset);
            }
            return arrValue;
        }

        private object ExtractMultidimensionalArray(byte[] rawSample, int offset)
        {
            // The int dimensions are computed once and cached, since Array.CreateInstance needs
            // int lengths.
            if (this._IntDimensions == null) this._IntDimensions = this.ArrayDimensions.ToIntDimensions();
            if (this.ArrayDimensions.IsJacked)
            {
                return this.ExtractJackedArray(rawSample, offset);
            }
            else
            {
                return this.ExtractNotJackedArray(rawSample, offset);
            }
        }

        private object ExtractJackedArray(byte[] rawSample, int offset)
        {
            // The nested array types are built once on the first jagged read and reused
            // afterwards.
            if (this._JackedTypes == null)
            {
                this.InitJackedTypes();
            }
            return this.ExtractJackedArrayValue(rawSample, offset, 0);

        }

        /// <summary>
        /// initializes the _JackedTYpes Array for ExtractJackedArray
        /// </summary>
        private void InitJackedTypes()
        {
            // Entry i holds the element type of the array at depth i, e.g. for 2x3 of int it holds
            // int[] at depth 0 and int at depth 1.
            this._JackedTypes = new Type[this.ArrayDimensions.Count];
            if (this._JackedTypes.Length > 0)
            {
                this._JackedTypes[this.ArrayDimensions.Count - 1] = typeof(T);
            }
            // Built from the innermost depth outward, because each level's element type is the
            // array type of the level below it.
            for (int i = this.ArrayDimensions.Count - 2; i >= 0; i--)
            {
                // A throwaway instance is made only to obtain its runtime array type.
                var inst = Array.CreateInstance(this._JackedTypes[i + 1], this.ArrayDimensions[i]);
                this._JackedTypes[i] = inst.GetType();
            }
        }

        private object ExtractJackedArrayValue(byte[] rawSample, int offset, int dimension)
        {
            // The innermost depth reads a flat run of T values.
            if (dimension == this.ArrayDimensions.Count - 1)
            {
                this._JackedTypes[dimension] = typeof(T);
                return this.ExtractSingleDimensionalArray(rawSample, offset, ArrayDimensions[dimension]);
            }
            var instance = Array.CreateInstance(this._JackedTypes[dimension], this._IntDimensions[dimension]);
            // Byte stride between siblings at this depth: the element count of all deeper
            // dimensions times Size, e.g. 3 inner elements of 4 bytes give 12.
            int offsetadd = (int)ArrayDimensions.CalculateElementCount(dimension + 1) * this.Size;
            for (long i = 0; i < ArrayDimensions[dimension]; i++, offset += offsetadd)
            {
                instance.SetValue(this.ExtractJackedArrayValue(rawSample, offset, dimension + 1), i);
            }
            return instance;
        }

        private object ExtractNotJackedArray(byte[] rawSample, int offset)
        {
            var arrLength = this.ArrayDimensions.TotalElementCount;
            // Rectangular arrays are filled in storage order, with the index advanced one element
            // at a time.
            var instance = Array.CreateInstance(typeof(T), this._IntDimensions);
            int[] index = new int[this.ArrayDimensions.Count];

            for (int i = 0; i < arrLength; i++)
            {
                instance.SetValue(ExtractSingle(rawSample, offset + (i * this.Size), this.RelativeBitOffset), index);
                // ExtendIndex advances the multi-dimensional index to match the next flat position
                // in the sample.
                this.ArrayDimensions.ExtendIndex(ref index);
            }

            return instance;
        }

        /// <summary>
        /// Extracts the raw bytes from the sample.
        /// </summary>
        /// <param name="rawSample"></param>
        /// <returns></returns>
        public override byte[] ExtractBytes(byte[] rawSample)
        {
            this.ValidateSampleSize(rawSample, this.Offset, this.SampleSize);
            // Byte-aligned values are copied directly; otherwise the bits must be shifted down
            // first.
            if (this.RelativeBitOffset == 0)
            {
                var valueBytes = new byte[this.SampleSize];
                Buffer.BlockCopy(rawSample, this.Offset, valueBytes, 0, this.SampleSize);
                return valueBytes;
            }
            else
            {
                return ExtractBitShifted(rawSample, this.Offset, this.RelativeBitOffset, this.SampleSize);
            }
        }

        static byte[] ExtractBitShifted(byte[] rawSample, int offset, int relativeBitOffset, int size)
        {
            var valueBytes = new byte[size];                                         // The bytes representing the value we need to exract.
            // One extra byte is read because a value starting mid-byte spills into the next byte.
            var valueBytesExt = new byte[size + 1];                                  // An Array to store the bytes representing the value and additional ones to account for bitshifting.
            // This reads up to size+1 bytes from offset, stopping at the end of the sample; any
            // missing extra byte stays zero.
            Buffer.BlockCopy(rawSample, offset, valueBytesExt, 0, Math.Min(valueBytesExt.Length, rawSample.Length - offset));
            var ValueBitsExt = new System.Collections.BitArray(valueBytesExt);       // The Bit representation of the bytes.
            var ValueBits = new System.Collections.BitArray(size * 8);               // The Bit representation of value.

            // Copy the Bits to the ValueBits taking the bitunalignement into account.
            for (var i = 0; i < size * 8; i++)
            {
                // BitArray numbers bits from the least significant bit of byte 0, so bit i of the
                // value is bit i+relativeBitOffset of the source.
                ValueBits.Set(i, ValueBitsExt.Get(i + relativeBitOffset));
            }

            // Finally write the shifted value to the Byte Array.
            ValueBits.CopyTo(valueBytes, 0);

            return valueBytes;
        }


        /// <summary>
        /// Extracts a single value from the sample data.
        /// </summary>
        /// <param name="rawSample"></param>
        /// <param name="offset"></param>
        /// <param name="relativeBitOffset">The bitoffset relativ to the beginning of variable.</param>
        /// <returns></returns>
        protected virtual T ExtractSingle(byte[] rawSample, int offset, int relativeBitOffset)
        {
            if (relativeBitOffset == 0)
            {
                return this.ExtractSingle(rawSample, offset);
            }
            else
            {
                // The shifted bytes start at index 0, so the byte-aligned overload reads them from
                // offset 0.
                var valueBytes = ExtractBitShifted(rawSample, offset, relativeBitOffset, this.Size);
                return this.ExtractSingle(valueBytes, 0);
            }
        }

        /// <summary>
        /// Describes the behavior of the ITcIoTDataChange.Write function as per the corresponding description.
        /// </summary>
        /// <param name="value">The value to be written.</param>
        /// <param name="buffer">The buffer to write the value to.</param>
        public override void Write(object value, byte[] buffer)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The buffer must hold the full SampleSize even when a shorter array or string is
            // written.
            this.ValidateSampleSize(buffer, this.Offset, this.SampleSize);
            var valueBytes = this.ToByteArray(value);
            // Only as many bytes as were produced are copied; the remaining bytes of the buffer
            // are left as they were.
            Array.Copy(valueBytes, 0, buffer, this.Offset, valueBytes.Length);

        }

        /// <summary>
        /// converts <see cref="T"/> to <see cref="byte">byte[]</see>
        /// </summary>
        /// <param name="value">the value to be converted.<paramref name="value"/>can be a single value or an <see cref="Array"/>.</param>
        /// <returns>the the byte representation of the scalar value</returns>
        /// <exception cref="ArgumentException">
        /// thrown when
        /// <li><paramref name="value"/> is of an unsupported type</li>
        /// <li><paramref name="value"/> is not properly formated to be passed to the respective variable</li>
        /// </exception>
        protected virtual byte[] ToByteArray(object value)
        {
            if (this.ArrayDimensions.IsEmpty)
            {
                // Scalars go through ToValue, which accepts either T or a convertible value.
                return this.ToByteArray(this.ToValue(value));
            }
            else
            {
                // A T[] is tried first because it can be serialized flat without per-element
                // conversion.
                var arrValue = value as T[];
                if (arrValue != null)
                {
                    return this.ToByteArray(arrValue);
                }

                var genArrValue = value as Array;
                if (genArrValue != null)
                {
                    return ToByteArray(genArrValue);
                }

                throw UnableToConvertException(value.GetType(), typeof(Array));
            }
        }

        protected virtual byte[] ToByteArray(T[] arrValue)
        {
            // The result always has full SampleSize; elements past the input's length stay zero
            // and extra input elements are ignored.
            var valueBytes = new byte[SampleSize];

            int arrLength = (int)ArrayDimensions.TotalElementCount;

            for (int i = 0; i < arrLength && i < arrValue.Length; i++)
            {
                var elemvaluebytes = this.ToByteArray(arrValue[i]);
                Array.Copy(elemvaluebytes, 0, valueBytes, i * Size, elemvaluebytes.Length);
            }

            return valueBytes;
        }

        protected virtual byte[] ToByteArray(Array arrValue)
        {
            // It's only a 1 dimentional Array
            if (arrValue.Rank == 1 && this.ArrayDimensions.Count != 1)
            {
                return this.JackedArrayToByteArray(arrValue, 0);
            }
            else
            {
                return this.NotJackedArrayToByteArray(arrValue);
            }
        }

        private byte[] NotJackedArrayToByteArray(Array arrValue)
        {
            // Convert the source array to byte[]
            if (MatchDimensions(arrValue))
            {
                var valueBytes = new byte[SampleSize];
                var arrLength = (int)ArrayDimensions.TotalElementCount;
                int[] index = new int[ArrayDimensions.Count];

                for (int i = 0; i < arrLength && i < arrValue.Length; i++)
                {
                    var elemvaluebytes = this.ToByteArray(this.ToValue(arrValue.GetValue(index)));
                    Array.Copy(elemvaluebytes, 0, valueBytes, i * Size, elemvaluebytes.Length);
                    this.ArrayDimensions.ExtendIndex(ref index);
                }

                return valueBytes;

            }
            else
            {
                throw UnableToConvertArrayException(arrValue, ArrayDimensions);

            }
        }

        protected virtual bool MatchDimensions(Array array)
        {
            // Both the rank and the length of each dimension must equal ArrayDimensions, or the
            // write is rejected.
            bool cannotconvert = array.Rank != ArrayDimensions.Count;
            for (int i = 0; i < ArrayDimensions.Count; i++)
            {
                cannotconvert = cannotconvert || (array.GetLength(i) != ArrayDimensions[i]);
            }
            return !cannotconvert;
        }

        protected virtual byte[] JackedArrayToByteArray(Array arrValue, int dimension)
        {
            if (arrValue.Rank != 1) throw new ArgumentException("Only Rank-1 arrays are allowed as jacked Arrays.");
            if (dimension == ArrayDimensions.Count - 1)
            {
                return JackedArrayInnerToByteArray(arrValue);
            }

            long arrLength = Math.Min(arrValue.Length, ArrayDimensions[dimension]);
            // This level's buffer covers all deeper elements, so short inner arrays leave zero
            // padding instead of shifting later elements.
            var byteArr = new byte[ArrayDimensions.CalculateElementCount(dimension) * this.Size];

            // Bytes reserved per element at this depth; each child is written at its own slot.
            var copyRangeInbyteArr = byteArr.Length / ArrayDimensions[dimension];

            for (int i = 0; i < arrLength; i++)
            {
                var objvalue = arrValue.GetValue(i);
                var arrObjValue = objvalue as Array;
                // Every element above the innermost depth must itself be an array.
                if (arrObjValue == null) throw UnableToConvertException(objvalue.GetType(), "Array");
                var arrbyte = this.JackedArrayToByteArray(arrObjValue, dimension + 1);
                Array.Copy(arrbyte, 0, byteArr, i * copyRangeInbyteArr, arrbyte.Length);
            }
            return byteArr;
        }

        private byte[] JackedArrayInnerToByteArray(Array arrValue) //1 dimensional Array
        {
            // Longer inner arrays are truncated to the declared length; shorter ones give fewer
            // bytes.
            var arrLength = (int)Math.Min(arrValue.Length, ArrayDimensions[ArrayDimensions.Count - 1]);
            var arrbytes = new byte[Size * arrLength];

            for (int i = 0; i < arrLength; i++)
            {
                var elemvaluebytes = this.ToByteArray(this.ToValue(arrValue.GetValue(i)));
                Array.Copy(elemvaluebytes, 0, arrbytes, i * Size, elemvaluebytes.Length);
            }
            return arrbytes;
        }

        /// <summary>
        /// Converts an <see cref="object"/> to the Value <see cref="Type"/> of the particular extractor.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">
        /// thrown when the <paramref name="value"/> cannot be converted to the particular value type.
        /// </exception>
        protected virtual T Convert(object value)
        {
            // Default for types with no conversion; derived classes fall back to this after their
            // own attempts.
            throw UnableToConvertException(value.GetType(), typeof(T));
        }

        protected virtual T ToValue(object value)
        {
            // Values already of type T are used as they are; everything else is passed to Convert.
            if (value is T)
            {
                return (T)value;
            }

            return this.Convert(value);
        }

    }
}
