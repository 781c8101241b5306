/*
 * Converts symbols into ADS symbol entries and packs them into byte blocks of a fixed size.
 * Virtual struct instances are first flattened, in order, into their member symbols. Each
 * remaining symbol is wrapped in an AdsSymbolEntry, which sizes and writes itself through the
 * shared StringMarshaler. The Marshal overloads fill one blockSize buffer with whole entries and
 * report through nextIndex where to resume, so repeated calls that each pass the previous
 * nextIndex as startIndex cover a whole list. SymbolMarshaler holds the same members with the same
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Ads.Internal;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Marshals symbol information into a buffer.
    /// </summary>
    internal class SymbolEntryMarshaler
    {
        /// <summary>
        /// Every entry this class builds is both sized and written with this one marshaler, so an
        /// entry's MarshalSize and its Marshal are computed by the same string handling.
        /// </summary>
        private StringMarshaler _stringMarshaler;

        internal SymbolEntryMarshaler(StringMarshaler stringMarshaler)
        {
            _stringMarshaler = stringMarshaler;
        }

        /// <summary>
        /// Sums the marshalled size of each symbol exactly as given, with no flattening of virtual
        /// structs. Each element must be an IAdsSymbol or the cast throws InvalidCastException, and
        /// an empty collection gives 0.
        /// </summary>
        internal int MarshalSize(ISymbolCollection symbols)
        {
            return symbols.Select(s => new AdsSymbolEntry((IAdsSymbol)s, this._stringMarshaler).MarshalSize(this._stringMarshaler)).Sum();
        }

        /// <summary>
        /// Converts to entries.
        /// </summary>
        /// <returns>IEnumerable&lt;AdsSymbolEntry&gt;.</returns>
        internal IEnumerable<AdsSymbolEntry> ConvertToEntries(ICollection<ISymbol> symbols)
        {
            // Flattening happens at once, but the Select is lazy, so a new AdsSymbolEntry is built
            // for each symbol every time the result is enumerated.
            var resolvedSymbols = ResolveVirtualStructs(symbols);
            return resolvedSymbols.Select(s => new AdsSymbolEntry((IAdsSymbol)s, this._stringMarshaler));
        }

        /// <summary>
        /// Resolves the virtual structs from the collection of symbols.
        /// </summary>
        internal ISymbolCollection ResolveVirtualStructs(ICollection<ISymbol> symbols)
        {
            if (symbols is null)
            {
                throw new ArgumentNullException(nameof(symbols));
            }
            // Symbols are added in input order, and each virtual struct's members are added at the
            // place where the struct stood.
            var flat = new SymbolCollection(InstanceCollectionMode.Ordered);
            foreach (var symbol in symbols)
            {
                ResolveVirtualStructs(symbol, flat);
            }
            return flat;
        }

        /// <summary>
        /// Resolves a virtual structs into their member instances.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="coll"></param>
        private void ResolveVirtualStructs(ISymbol symbol, ISymbolCollection coll)
        {
            // A null element in the input, or a null member inside a virtual struct, aborts the
            // whole flattening with ArgumentNullException.
            if (symbol is null)
            {
                throw new ArgumentNullException(nameof(symbol));
            }
            if (coll is null)
            {
                throw new ArgumentNullException(nameof(coll));
            }

            // A virtual struct adds only its members, never itself, and members that are virtual
            // structs recurse again, so only leaf symbols end up in coll. For example, V{a, W{b,
            // c}} followed by d yields a, b, c, d.
            if (symbol is IVirtualStructInstance vs)
            {
                foreach (var member in vs.MemberInstances)
                {
                    ResolveVirtualStructs(member, coll);
                }
            }
            else
            {
                coll.Add(symbol);
            }
        }

        /// <summary>
        /// Marshals the specified symbols.
        /// </summary>
        /// <param name="symbols">The symbols.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="nextIndex">Returns the next index to marshal or value beyond total size.</param>
        /// <returns>System.ReadOnlyMemory&lt;System.Byte&gt;.</returns>
        internal ReadOnlyMemory<byte> Marshal(ISymbolCollection symbols, int blockSize, int startIndex, out int nextIndex)
        {
            // nextIndex stays 0 when not even the first entry fits, and the returned memory is
            // then empty.
            nextIndex = 0;
            var size = 0;
            // total adds the size of every entry tried, including the one that overflowed, while
            // usedSize counts only the bytes actually written.
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            // The buffer is always blockSize bytes long, and only its written front part is
            // returned.
            var buffer = new byte[blockSize];
            var finished = false;
            // The body runs before the count check, so symbols[startIndex] is read even when
            // startIndex is not below symbols.Count.
            do
            {
                // marshal item
                var adsSymbol = (IAdsSymbol)symbols[currentIndex];
                var entry = new AdsSymbolEntry(adsSymbol, this._stringMarshaler);
                size = entry.MarshalSize(this._stringMarshaler);
                total = total + size;
                // Only whole entries are written, and an entry that would cross blockSize is left
                // for the next call. Example: with blockSize 100, startIndex 5 and sizes 40, 30,
                // 50, entries of 40 and 30 are written (total 70), then 50 raises total to 120, so
                // the loop ends with nextIndex 7 and 70 bytes returned, unless the minimum-size
                // check ended it sooner.
                if (total <= blockSize)
                {
                    // The entry is written into a span exactly size bytes long at the end of the
                    // data written so far, and usedSize grows by the count that Marshal returns.
                    usedSize = usedSize + entry.Marshal(this._stringMarshaler, buffer.AsSpan(usedSize, size));
                    currentIndex++;
                    nextIndex = currentIndex;
                    // Ends the block once the room left is smaller than the smallest possible
                    // symbol entry, because no further entry could fit.
                    finished = (total + AdsSymbolEntry.MinMarshalSize) > blockSize;
                }
                else
                {
                    finished = true;
                }
            } while (!finished && currentIndex < symbols.Count);

            // Returns a view on the buffer that is limited to the bytes written.
            return buffer.AsMemory(0, usedSize);
        }

        /// <summary>
        /// Packs entries the same way, but over a sequence that is already built. Enumeration
        /// begins at the sequence's first entry; startIndex only sets where counting starts, so
        /// nextIndex is startIndex plus the number of entries written. An empty sequence yields
        /// empty memory and nextIndex 0.
        /// </summary>
        internal ReadOnlyMemory<byte> Marshal(IEnumerable<AdsSymbolEntry> entries, int blockSize, int startIndex, out int nextIndex)
        {
            nextIndex = 0;
            var size = 0;
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            var buffer = new byte[blockSize];
            var finished = false;

            var enumerator = entries.GetEnumerator();
            // finished is tested before MoveNext, so once the block is closed no further entry is
            // pulled. With a lazy ConvertToEntries result, that also means no further entry is
            // built.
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

            return buffer.AsMemory(0, usedSize);
        }
    }

    /// <summary>
    /// Marshals symbol information into a buffer.
    /// </summary>
    [Obsolete("This marshaller is not used anymore")]
    internal class SymbolMarshaler
    {
        /// <summary>
        /// Used in the same way as in SymbolEntryMarshaler, for both sizing and writing every
        /// entry.
        /// </summary>
        private StringMarshaler _stringMarshaler;

        internal SymbolMarshaler(StringMarshaler stringMarshaler)
        {
            _stringMarshaler = stringMarshaler;
        }

        /// <summary>
        /// Wraps each element as an AdsSymbolEntry and sums the sizes, without flattening; a
        /// non-IAdsSymbol element throws InvalidCastException.
        /// </summary>
        internal int MarshalSize(ISymbolCollection symbols)
        {
            return symbols.Select(s => new AdsSymbolEntry((IAdsSymbol)s, this._stringMarshaler).MarshalSize(this._stringMarshaler)).Sum();
        }

        /// <summary>
        /// Converts to entries.
        /// </summary>
        /// <returns>IEnumerable&lt;AdsSymbolEntry&gt;.</returns>
        internal IEnumerable<AdsSymbolEntry> ConvertToEntries(ICollection<ISymbol> symbols)
        {
            // The flat collection is built eagerly, but the entries are projected lazily on each
            // enumeration.
            var resolvedSymbols = ResolveVirtualStructs(symbols);
            return resolvedSymbols.Select(s => new AdsSymbolEntry((IAdsSymbol)s, this._stringMarshaler));
        }

        /// <summary>
        /// Resolves the virtual structs from the collection of symbols.
        /// </summary>
        internal ISymbolCollection ResolveVirtualStructs(ICollection<ISymbol> symbols)
        {
            if (symbols is null)
            {
                throw new ArgumentNullException(nameof(symbols));
            }
            // Order follows the input, with each virtual struct's members put in the struct's
            // place.
            var flat = new SymbolCollection(InstanceCollectionMode.Ordered);
            foreach (var symbol in symbols)
            {
                ResolveVirtualStructs(symbol, flat);
            }
            return flat;
        }

        /// <summary>
        /// Resolves a virtual structs into their member instances.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="coll"></param>
        private void ResolveVirtualStructs(ISymbol symbol, ISymbolCollection coll)
        {
            if (symbol is null)
            {
                throw new ArgumentNullException(nameof(symbol));
            }
            if (coll is null)
            {
                throw new ArgumentNullException(nameof(coll));
            }

            // Recursion through MemberInstances reduces nested virtual structs of any depth to
            // their leaf symbols, and the structs themselves are dropped.
            if (symbol is IVirtualStructInstance vs)
            {
                foreach (var member in vs.MemberInstances)
                {
                    ResolveVirtualStructs(member, coll);
                }
            }
            else
            {
                coll.Add(symbol);
            }
        }

        /// <summary>
        /// Marshals the specified symbols.
        /// </summary>
        /// <param name="symbols">The symbols.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="nextIndex">Returns the next index to marshal or value beyond total size.</param>
        /// <returns>System.ReadOnlyMemory&lt;System.Byte&gt;.</returns>
        internal ReadOnlyMemory<byte> Marshal(ISymbolCollection symbols, int blockSize, int startIndex, out int nextIndex)
        {
            // Stays 0 if the first entry does not fit in blockSize.
            nextIndex = 0;
            var size = 0;
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            var buffer = new byte[blockSize];
            var finished = false;
            do
            {
                // marshal item
                var adsSymbol = (IAdsSymbol)symbols[currentIndex];
                var entry = new AdsSymbolEntry(adsSymbol, this._stringMarshaler);
                size = entry.MarshalSize(this._stringMarshaler);
                total = total + size;
                // Only entries that fit whole are written; the first one that does not fit ends
                // the loop, and nextIndex then points at it.
                if (total <= blockSize)
                {
                    usedSize = usedSize + entry.Marshal(this._stringMarshaler, buffer.AsSpan(usedSize, size));
                    currentIndex++;
                    nextIndex = currentIndex;
                    finished = (total + AdsSymbolEntry.MinMarshalSize) > blockSize;
                }
                else
                {
                    finished = true;
                }
            } while (!finished && currentIndex < symbols.Count);

            return buffer.AsMemory(0, usedSize);
        }

        /// <summary>
        /// nextIndex counts written entries on top of startIndex, while the sequence itself is read
        /// from its beginning.
        /// </summary>
        internal ReadOnlyMemory<byte> Marshal(IEnumerable<AdsSymbolEntry> entries, int blockSize, int startIndex, out int nextIndex)
        {
            nextIndex = 0;
            var size = 0;
            var total = 0;
            var usedSize = 0;
            var currentIndex = startIndex;
            var buffer = new byte[blockSize];
            var finished = false;

            var enumerator = entries.GetEnumerator();
            // Stops pulling entries as soon as the block is closed or the sequence runs out.
            while(!finished && enumerator.MoveNext())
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

            // Only the written bytes are returned, not the full blockSize buffer.
            return buffer.AsMemory(0, usedSize);
        }
    }
}
