/*
 * Declares a public filter logic enum and internal uint router index groups.
 */
namespace TwinCAT.Router
{
    public enum FilterLogic
    {
        AND,
        OR,
        XOR,
        NAND,
        NOR,
        XNOR
    }
    internal enum RouterIndexGroup : uint
    {
        SystemData = 1U,
        PortData = 2U,
        Remotes = 3U,
        FreeOsMemory = 4U,
        AccessHardware = 5U,
        AccessPhysicalMemory = 6U,
        /// <summary>
        /// The values skip 7, so Delay is 8.
        /// </summary>
        Delay = 8U,
        PortByNetId = 9U
    }
}
