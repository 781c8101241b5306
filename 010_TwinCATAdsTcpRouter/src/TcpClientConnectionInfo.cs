/*
 * Tracks one TCP connection for an AMS address. It is created with only the address, and SetClient
 * later attaches the socket and its cancellation source and stamps the access time. A network
 * stream is created on first request and then reused. Close and Dispose signal cancellation and
 * release the stream and then the socket, after which IsConnected is false and GetStream returns
 * null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TwinCAT.Ads.TcpRouter
{
    [DebuggerDisplay("ID={ID},Address={Dump()}, IsLoopback={IsLoopback}, CancelSource={CancelSource.IsCancellationRequested}")]
    internal class TcpClientConnectionInfo : IDisposable
    {

        /// <summary>
        /// Shared counter that starts at 1; each constructor takes the current value and then
        /// increments it, so ids follow creation order: 1, 2, 3 and so on.
        /// </summary>
        private static int s_id = 1;

        int _id;
        Socket _socket;
        Stream _stream;
        AmsAddress _address;
        CancellationTokenSource _cancelSource;

        /// <summary>
        /// MinValue means no activity has been recorded yet; SetClient and SetActive overwrite it
        /// with the current time.
        /// </summary>
        DateTimeOffset _lastAccess = DateTimeOffset.MinValue;

        public TcpClientConnectionInfo(AmsAddress address)
        {
            this._id = s_id++;
            this._address = address;
        }

        /// <summary>
        /// Overwrites the socket and the cancellation source and counts the attach as an access.
        /// </summary>
        public void SetClient(Socket client, CancellationTokenSource cancel)
        {
            this._socket = client;
            this._cancelSource = cancel;
            this.SetActive();
        }

        public int ID => this._id;

        /// <summary>
        /// Loopback is decided only by the AMS port equal to CLIENTPORT_LOOPBACK, not by the
        /// socket's endpoint.
        /// </summary>
        public bool IsLoopback => this._address.Port == AmsTcpIpRouter.CLIENTPORT_LOOPBACK;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use TcpClientConnectionInfo.Socket property instead!", false)]
        public Socket Client => this._socket;

        public Socket Socket => this._socket;

        public Stream GetStream()
        {
            // While not connected this returns null, even if a stream was cached earlier.
            if (!this.IsConnected)
            {
                return null;
            }
            if (_stream == null && (_socket != null))
            {
                // ownsSocket is true, so closing this stream also closes the underlying socket.
                _stream = new NetworkStream(_socket, System.IO.FileAccess.ReadWrite, true);
            }
            return _stream;
        }

        public bool IsConnected => (_socket != null) && (_socket.Connected);
        public AmsAddress Address => _address;
        public CancellationTokenSource CancelSource => _cancelSource;

        /// <summary>
        /// Does nothing before SetClient has been called. It only signals the token and, unlike
        /// Close, leaves the stream and socket open.
        /// </summary>
        public void Cancel()
        {
            if (this._cancelSource != null )
            {
                this._cancelSource.Cancel();
            }
        }

        /// <summary>
        /// Formats the AMS address together with the remote endpoint. The endpoint text stays empty
        /// unless a connected socket is set, and a SocketException raised while reading the
        /// endpoint becomes text instead of being thrown.
        /// </summary>
        public string Dump()
        {
            var sb = new StringBuilder();
            var rIpStr = string.Empty;
            if (this._socket != null)
            {
                if (this._socket.Connected)
                {
                    var socket = this._socket;
                    if (socket != null)
                    {
                        if (socket.Connected)
                        {
                            rIpStr = "<NotConnected>";
                        }
                        if (socket.Handle != System.IntPtr.Zero)
                        {
                            rIpStr = "<NoHandle>";
                        }
                        try
                        {
                            if (socket.RemoteEndPoint != null)
                            {
                                rIpStr = socket.RemoteEndPoint.ToString();
                            }
                        }
                        catch (SocketException ex)
                        {
                            rIpStr = $"<SocketException_{ex.SocketErrorCode} ({ex.ErrorCode})>";
                        }
                    }
                }
            }
            sb.AppendFormat($"{_address} (Endpoint: {rIpStr})");
            return sb.ToString();
        }

        public void SetActive()
        {
            this._lastAccess = DateTimeOffset.Now;
        }

        public string DebugHint
        {
            get
            {
                string debugHint;
                if (this.IsLoopback)
                {
                    debugHint = "Loopback Observer (" + this.Dump() + ")";
                }
                else
                {
                    debugHint = "Connection Observer (" + this.Dump() + ")";
                }
                return debugHint;
            }
        }

        #region IDisposable Support
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Cancellation is signalled before the stream and socket are released, and both fields are
        /// nulled so that IsConnected and GetStream report no connection afterwards.
        /// </summary>
        void close()
        {
            if (this._cancelSource != null)
            {
                this._cancelSource.Cancel();
            }
            _stream?.Close();
            _stream = null;
            _socket?.Dispose();
            _socket = null;
        }

        private bool isDisposed = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes every Close or Dispose after the first one do nothing.
            if (!isDisposed)
            {
                if (disposing)
                {
                    close();
                }
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run here, so the object is taken off the finalization queue.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
