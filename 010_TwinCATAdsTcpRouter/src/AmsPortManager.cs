using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace TwinCAT.Ads.TcpRouter
{
    /// <summary>
    /// Manages interface V/C ports, common ports are 
    /// 0 - non fixed port 
    /// 0xFFFF - use versions default port
    /// </summary>
    /// <remarks>
    /// A V/C port is an AMS location managed by a interface not an AMS Router,
    /// it uses the AMS protocol for addressing and communication
    /// </remarks>
    internal static class AmsPortManager
    {
        // Reserved TwinCAT Ports
        public const ushort AMSPORT_UNFIXEDPORT = 0;
        public const ushort AMSPORT_USEDEFAULT = 0xFFFF;

        // Port Range 
        private const ushort AMSPORT_FREEBEGIN = 0x8000;
        private const ushort AMSPORT_FREEEND   = 0xBFFF;
        private static List<ushort> _usedPorts = new List<ushort>(); 

        /// <summary>
        /// Counts upward from 0x8000 under the lock and wraps back to 0x8000 after 0xBFFF.
        /// </summary>
        private static ushort _nextFree = AMSPORT_FREEBEGIN;

        private static object sync = new object();

        public static ushort GeneratePort()
        {
            lock (sync)
            {
                for (int i = 0; i <= AMSPORT_FREEEND - AMSPORT_FREEBEGIN; i++)
                {
                    var next = _nextFree;
                    _nextFree = next >= AMSPORT_FREEEND ? AMSPORT_FREEBEGIN : (ushort)(next + 1);
                    if (!_usedPorts.Contains(next))
                        return next;
                }
                return _nextFree;
            }
        }

        /// <summary>
        /// Port 0 asks for a generated port; any other value is claimed as given. Returns false if
        /// the resulting port is already taken, and freePort still holds that port.
        /// </summary>
        public static bool TryOccupyPort(ushort port, out ushort freePort) 
        {
            lock(sync)
            {
                freePort = port;
                if (port == 0)
                {
                    // Generation skips used ports; the call fails only when the whole free range is taken.
                    freePort = GeneratePort();
                }
                if( !_usedPorts.Contains(freePort))
                {
                    _usedPorts.Add(freePort);
                    return true;
                }
                else
                {
                    return false;
                }
            }

        }

        /// <summary>
        /// Throws ApplicationException when the port is already occupied; the message shows the
        /// requested port, which for 0 is not the generated one.
        /// </summary>
        public static ushort OccupyPort(ushort port)
        {
            ushort outPort = 0;
            if (!TryOccupyPort(port, out outPort))
            {
                throw new ApplicationException(
                    $"Port '{port}' is already used!");   
            }

            return outPort;
        }


        /// <summary>
        /// Returns false when the port was never occupied, so a double release is harmless.
        /// </summary>
        public static bool ReleasePort(ushort port)
        {
            lock(sync)
            {
                if (_usedPorts.Contains(port))
                {
                    return _usedPorts.Remove(port);
                }
                return false;
            }
         
        }
    }
}
