/*
 * Keeps a bounded history of received frames, newest first, and renders it as text. Each
 * ReceiveFrameInfo records the TCP header and byte count of a frame, and its subclasses add what
 * the frame carried: a router state, an AMS command, a connected port address or a port close
 * error code, each printed by its own Dump.
 */
using System.Text;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Push on a full stack discards the oldest entry, so only the last Capacity frames are kept.
    /// </summary>
    internal class ReceiveStack : LimitedStack<ReceiveFrameInfo>
    {
        internal ReceiveStack(int capacity) : base(capacity)
        {

        }

        public string Dump()
        {
            var builder = new StringBuilder();
            var index = 0;
            foreach ( var item in this)
            {
                // Entries are labelled from the newest down with negative indexes: three entries
                // print as [-1], [-2], [-3], with [-1] the most recent.
                builder.AppendLine( $"[{--index}] {item.Dump()}");
            }
            return builder.ToString();
        }

    }

    internal abstract class ReceiveFrameInfo
    {
        TwinCAT.Ams.TcpHeader _header;
        int _receivedBytes;

        public TwinCAT.Ams.TcpHeader Header => _header;

        public int ReceivedBytes => _receivedBytes;
        internal ReceiveFrameInfo(TwinCAT.Ams.TcpHeader header, int receivedBytes) 
        {
            _header = header;
            _receivedBytes = receivedBytes;
        }

        /// <summary>
        /// Each frame kind produces the one line that ReceiveStack.Dump prints for it.
        /// </summary>
        public abstract string Dump();
    }

    internal class ReceiveFrameInfoRouterNotification : ReceiveFrameInfo
    {
        AmsRouterState _routerState;
        internal ReceiveFrameInfoRouterNotification(AmsRouterState routerState, TwinCAT.Ams.TcpHeader header, int receivedBytes) : base(header, receivedBytes)
        {
            _routerState = routerState;
        }

        private AmsRouterState RouterState => _routerState;

        public override string Dump()
        {
            return $"RouterNotificationFrame: TcpHeader:({Header.Dump()}), RouterState:{_routerState}";
        }
    }

    internal class ReceiveFrameInfoCommand : ReceiveFrameInfo
    {
        TwinCAT.Ams.AmsCommand _command;

        internal ReceiveFrameInfoCommand(TwinCAT.Ams.AmsCommand command, TwinCAT.Ams.TcpHeader header, int receivedBytes) : base(header, receivedBytes)
        {
            _command = command;
        }

        private TwinCAT.Ams.AmsCommand Command => _command;

        public override string Dump()
        {
            // A null command still dumps, printing NULL in place of the command.
            return _command != null ? $"AmsCommandFrame: TcpHeader:({Header.Dump()}), AmsCommand:{_command.Dump()}" : $"AmsCommandFrame: TcpHeader:({Header.Dump()}), AmsCommand:NULL";
        }
    }

    internal class ReceiveFrameInfoPortConnect : ReceiveFrameInfo
    {
        AmsAddress _address;

        internal ReceiveFrameInfoPortConnect(AmsAddress address, TwinCAT.Ams.TcpHeader header, int receivedBytes) : base(header, receivedBytes)
        {
            _address = address;
        }

        public AmsAddress Address => _address;

        public override string Dump()
        {
            return $"PortConnectFrame: TcpHeader:({Header.Dump()}), Address:{_address}";
        }
    }

    internal class ReceiveFrameInfoPortClose : ReceiveFrameInfo
    {
        AdsErrorCode _errorCode;

        internal ReceiveFrameInfoPortClose(AdsErrorCode errorCode, TwinCAT.Ams.TcpHeader header, int receivedBytes) : base(header, receivedBytes)
        {
            _errorCode = errorCode;
        }

        public AdsErrorCode ErrorCode => _errorCode;

        public override string Dump()
        {
            return $"PortCloseFrame: TcpHeader:({Header.Dump()}), ErrorCode:{_errorCode}";
        }
    }
}
