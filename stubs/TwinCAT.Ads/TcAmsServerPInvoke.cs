// Stand-in for the native AMS server API of the maker's router (a native library that is not available here):
// called members only, written from the callers. There is no native router on this machine, so every connect
// ends without a port and every other call reports that no router is reachable.
using System;

namespace TwinCAT.Ads.Server.Native
{
    public static class TcAmsServerPInvoke
    {
        public delegate void AmsServerReceiveDelegate(nint pAmsCmd);

        public delegate void RouterNotificationDelegate(int amsRouterState, IntPtr hUser);

        public static void AmsServerAPIStartup()
        {
        }

        public static void AmsServerAPICleanup()
        {
        }

        /// <summary>Returns 0: no port is connected.</summary>
        public static ushort AmsConnect(ushort port, string portName, AmsServerReceiveDelegate receiver) => 0;

        /// <summary>Returns 0: no port is connected.</summary>
        public static ushort AmsConnectEx(ushort port, string portName, AmsServerReceiveDelegate receiver, RouterNotificationDelegate? routerNotification) => 0;

        public static AdsErrorCode AmsDisconnect(ushort port) => AdsErrorCode.NotConnectedToAmsRouter;

        public static unsafe AdsErrorCode GetServerAddress(ushort port, void* address) => AdsErrorCode.NotConnectedToAmsRouter;

        public static unsafe AdsErrorCode AmsSend(ushort port, void* frame) => AdsErrorCode.NotConnectedToAmsRouter;
    }
}
