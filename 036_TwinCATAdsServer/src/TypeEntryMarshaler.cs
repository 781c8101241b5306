/*
 * Converts data types into AdsDataTypeEntry objects and packs them into fixed-size byte blocks. It
 * follows the same block-filling scheme as the symbol marshalers: whole entries only, a buffer of
 * blockSize bytes, and nextIndex telling the next call where to resume. Sizing and writing share
 * one StringMarshaler, and data types are used as given, with no flattening step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads.Internal;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Marshals symbol type information into a buffer.
    /// </summary>
    internal class TypeEntryMarshaler
    {
        private StringMarshaler _stringMarshaler;

        internal TypeEntryMarshaler(StringMarshaler stringMarshaler)
        {
            _stringMarshaler = stringMarshaler;
        }

        /// <summary>
        /// Sums the marshalled size of every type, and an empty collection gives 0.
        /// </summary>
        internal int MarshalSize(ICollection<IDataType> types)
        {
            return types.Select(s => new AdsDataTypeEntry(s, this._stringMarshaler).MarshalSize(this._stringMarshaler)).Sum();
        }

        /// <summary>
        /// Converts to entries.
        /// </summary>
        /// <returns>IEnumerable&lt;AdsDataTypeEntry&gt;.</returns>
        internal IEnumerable<AdsDataTypeEntry> ConvertToEntries(IEnumerable<IDataType> types)
        {
            // The projection is lazy, so entries are built anew on each enumeration and only as
            // far as a consumer reads.
            return types.Select(s => new AdsDataTypeEntry(s, this._stringMarshaler));
        }

        /// <summary>
        /// Marshals the specified symbols.
        /// </summary>
        /// <param name="dataTypes">The types.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="nextIndex">Returns the next index to marshal or value beyond total size.</param>
        /// <returns>System.ReadOnlyMemory&lt;System.Byte&gt;.</returns>
        internal ReadOnlyMemory<byte> Marshal(IList<IDataType> dataTypes, int blockSize, int startIndex, out int nextIndex)
        {
            nextIndex = 0;
            var size = 0;
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            var buffer = new byte[blockSize];
            var finished = false;
            // The body runs before the count check, so dataTypes[startIndex] is read even when
            // startIndex is not below dataTypes.Count.
            do
            {
                // marshal item
                var adsDataType = dataTypes[currentIndex];
                var entry = new AdsDataTypeEntry(adsDataType, this._stringMarshaler);
                size = entry.MarshalSize(this._stringMarshaler);
                total = total + size;
                // Example: with blockSize 64 and sizes 20, 30, 25 from startIndex 0, the first two
                // are written (total 50), and 25 raises total to 75, so the loop ends with
                // nextIndex 2 and 50 bytes, unless the minimum-size check ended it first.
                if (total <= blockSize)
                {
                    usedSize = usedSize + entry.Marshal(this._stringMarshaler, buffer.AsSpan(usedSize, size));
                    currentIndex++;
                    nextIndex = currentIndex;
                    // Closes the block once the room left is below the smallest possible data type
                    // entry.
                    finished = (total + AdsDataTypeEntry.MinMarshalSize)> blockSize;
                }
                else
                {
                    finished = true;
                }
            } while (!finished && currentIndex < dataTypes.Count);

            return buffer.AsMemory(0, usedSize);
        }

        /// <summary>
        /// Reads the sequence from its first entry; nextIndex equals startIndex plus the number of
        /// entries written, or stays 0 if none fit.
        /// </summary>
        internal ReadOnlyMemory<byte> Marshal(IEnumerable<AdsDataTypeEntry> entries, int blockSize, int startIndex, out int nextIndex)
        {
            nextIndex = 0;
            var size = 0;
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            var buffer = new byte[blockSize];
            var finished = false;

            var enumerator = entries.GetEnumerator();
            // finished is checked before MoveNext, so a full block pulls, and for a lazy source
            // builds, no further entry.
            while (!finished && enumerator.MoveNext())
            {
                var entry = enumerator.Current;
                size = entry.MarshalSize(this._stringMarshaler);
                total = total + size;
                if (total <= blockSize)
                {
                    usedSize = usedSize + entry.Marshal(this._stringMarshaler, buffer.AsSpan(usedSize, size));
                    currentIndex++;
                    nextIndex = currentIndex;
                    finished = (total + AdsDataTypeEntry.MinMarshalSize) > blockSize;
                }
                else
                {
                    finished = true;
                }
            };

            // Returns a view limited to the bytes written.
            return buffer.AsMemory(0, usedSize);
        }
    }
}
