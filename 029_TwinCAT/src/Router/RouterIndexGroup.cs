/*
 * ADS index groups and Remotes index offsets that the router server uses to route incoming
 * requests.
 */
namespace TwinCAT.Router;

internal enum RouterIndexGroup : uint
{
    SystemData = 1,
    PortData = 2,
    Remotes = 3,
    FreeOsMemory = 4,
    AccessHardware = 5,
    AccessPhysicalMemory = 6,
    Delay = 8,
    PortByNetId = 9,
}

enum IndexOffsetRemotes : uint
{
    // read all remotes
    All = 1,

    // read count
    Count
};
