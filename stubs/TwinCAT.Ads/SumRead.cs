// Stand-in for the maker's ADS library (not served): the sum read, called members only, written from its caller
// (052 GetIoDeviceInfoCommand). It sends all sub-reads in one ReadWrite to the sum read index group of the target.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads.SumCommand
{
    /// <summary>How the entries of a sum command address their data.</summary>
    public enum SumAccessMode
    {
        /// <summary>By index group and index offset (<see cref="IgIoSumReadEntity"/>).</summary>
        IndexGroupIndexOffset,
    }

    /// <summary>What a sum command does with the errors of its sub commands.</summary>
    public enum SumCommandErrorStrategy
    {
        /// <summary>The errors of the sub commands are returned in the result (<see cref="ResultSumReadRaw.SubErrors"/>).</summary>
        Result,
    }

    /// <summary>One entry of a sum command: the number of bytes it reads.</summary>
    public abstract class SumDataEntity
    {
        protected SumDataEntity(int readLength)
        {
            ReadLength = readLength;
        }

        public int ReadLength { get; }
    }

    /// <summary>A sub-read of a sum read by index group and index offset.</summary>
    public class IgIoSumReadEntity : SumDataEntity
    {
        public IgIoSumReadEntity(uint indexGroup, uint indexOffset, int readLength) : base(readLength)
        {
            IndexGroup = indexGroup;
            IndexOffset = indexOffset;
        }

        public uint IndexGroup { get; }

        public uint IndexOffset { get; }
    }

    /// <summary>
    /// Result of a sum read: the error code of the whole request, and per entry its error code and the bytes it read.
    /// </summary>
    public class ResultSumReadRaw : ResultAds
    {
        public ResultSumReadRaw(AdsErrorCode errorCode, AdsErrorCode[] subErrors, ReadOnlyMemory<byte>[] readBlocks, uint invokeId)
            : base(errorCode, invokeId)
        {
            SubErrors = subErrors;
            ReadBlocks = readBlocks;
        }

        public AdsErrorCode[] SubErrors { get; }

        public ReadOnlyMemory<byte>[] ReadBlocks { get; }

        /// <summary>The request and every sub-read succeeded.</summary>
        public bool OverallSucceeded => Succeeded && SubErrors.All(error => error == AdsErrorCode.NoError);

        /// <summary>The error of the first sub-read that failed (<see cref="AdsErrorCode.NoError"/> if none failed).</summary>
        public AdsErrorCode FirstSubError => SubErrors.FirstOrDefault(error => error != AdsErrorCode.NoError);
    }

    /// <summary>
    /// Reads several index group / index offset areas of a target in one request: a ReadWrite to the sum read index group
    /// (0xF080) with the count of sub-reads as index offset; it writes per sub-read index group, index offset and length
    /// (three UInt32) and reads per sub-read its error code (UInt32), followed by the data of each sub-read in its length.
    /// The errors of the sub-reads are returned in the result (<see cref="SumCommandErrorStrategy.Result"/>).
    /// </summary>
    public class SumRead
    {
        internal const uint SumReadIndexGroup = 0xF080;

        private readonly IAdsConnection _connection;
        private readonly IgIoSumReadEntity[] _entities;

        public SumRead(IAdsConnection connection, SumDataEntity[] entities, SumAccessMode accessMode, SumCommandErrorStrategy errorStrategy)
        {
            _connection = connection;
            _entities = entities.Cast<IgIoSumReadEntity>().ToArray();
        }

        public async Task<ResultSumReadRaw> ReadRawAsync(CancellationToken cancel)
        {
            var request = new byte[_entities.Length * 12];
            for (int i = 0; i < _entities.Length; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(i * 12), _entities[i].IndexGroup);
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(i * 12 + 4), _entities[i].IndexOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(i * 12 + 8), (uint)_entities[i].ReadLength);
            }
            var readLength = _entities.Length * sizeof(uint) + _entities.Sum(entity => entity.ReadLength);
            var result = await _connection.ReadWriteAsync(SumReadIndexGroup, (uint)_entities.Length, readLength, request, cancel).ConfigureAwait(false);
            var subErrors = new AdsErrorCode[_entities.Length];
            var readBlocks = new ReadOnlyMemory<byte>[_entities.Length];
            if (result.Failed)
            {
                return new ResultSumReadRaw(result.ErrorCode, subErrors, readBlocks, result.InvokeId);
            }
            var position = _entities.Length * sizeof(uint);
            for (int i = 0; i < _entities.Length; i++)
            {
                subErrors[i] = (AdsErrorCode)BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(i * sizeof(uint)));
                readBlocks[i] = result.Data.Slice(position, _entities[i].ReadLength);
                position += _entities[i].ReadLength;
            }
            return new ResultSumReadRaw(result.ErrorCode, subErrors, readBlocks, result.InvokeId);
        }
    }
}
