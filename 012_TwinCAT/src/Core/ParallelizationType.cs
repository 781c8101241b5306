/*
 * Enumerates two execution modes, serialized and parallel, numbered 0 and 1.
 */
namespace TwinCAT.Core 
{
    public enum ParallelizationType
    {
        Serialized = 0,
        Parallel = 1,
    } 
}
