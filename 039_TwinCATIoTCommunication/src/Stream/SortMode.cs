/*
 * Ordering choice for symbol lists, with Unsorted as the zero default.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    public enum SortMode
    {
        Unsorted = 0,
        SortedByName = 1,
        SortedByOffset = 2,
        SortedBySize = 3,
        SortedByDataType = 4,
    }
}
