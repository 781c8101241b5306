/*
 * Returns a no-error result with empty data, built fresh on each call, for exactly two requested
 * result types.
 */
using System;

namespace TwinCAT.Ads;

public class ResultDefault
{
    public static R GetDefault<R>() where R : ResultReadBytes
    {
        if (typeof(R) == typeof(ResultReadWriteBytes))
        {
            ResultReadWriteBytes rr = new ResultReadWriteBytes(AdsErrorCode.None, ReadOnlyMemory<byte>.Empty, 0u);
            return (R)(object)rr;
        }
        else if (typeof(R) == typeof(ResultReadBytes))
        {
            ResultReadBytes rr = new ResultReadBytes(AdsErrorCode.None, ReadOnlyMemory<byte>.Empty, 0u);
            return (R)(object)rr;
        }

        // Types are compared exactly, so any other subclass of ResultReadBytes also lands here.
        throw new ArgumentException();
    }
}
