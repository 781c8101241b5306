/*
 * Maps a raw router state number to AmsRouterState: 0 is stopped, 1 started, 2 removed, and any
 * other value throws NotSupportedException.
 */
namespace TwinCAT.Ads;

public static class AmsRouterStateConverter
{
    public static AmsRouterState ToState(int state)
    {
        return state switch
        {
            0 => AmsRouterState.Stopped,
            1 => AmsRouterState.Started,
            2 => AmsRouterState.Removed,
            _ => throw new NotSupportedException(),
        };
    }
}
