/*
 * Search kinds; the zero value Unknown is also default(SearchMode).
 */
namespace TwinCAT.SystemService.Commands
{
    public enum SearchMode
    {
        Unknown = 0,
        Broadcast = 1,
        IPAddress = 2,
        DeviceName = 3,
        AmsNetID = 4
    }
}
