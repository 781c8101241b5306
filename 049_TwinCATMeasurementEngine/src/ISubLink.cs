/*
 * A link narrowed by an index array, with a read-only index range; each raises its own change
 * event.
 */
using System;
namespace TwinCAT.Measurement.Engine
{
    public interface ISubLink : ILink
    {
        long[] Index { get; set; }
        event EventHandler IndexChanged;

        long[] IndexRange { get; }
        event EventHandler IndexRangeChanged;
    }
}
