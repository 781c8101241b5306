namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Management;
    using TwinCAT.Network;
    using TwinCAT.Services;
    using TwinCAT.TypeSystem;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class SearchUSBCouplerCommand.
    /// </summary>
    public class SearchUSBCouplerCommand : Core.AsyncCommand
    {

        bool broadcast;
        bool remote;
        AmsAddress targetNetId;
        IPAddress ipAddress;

        byte[] writeStream;

        ConfiguredRouteCollection result;

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchUSBCouplerCommand" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public SearchUSBCouplerCommand(CommandContext context) : base("SearchUSBCoupler", context)
        {
            // The target is fixed to the local system service and the address to broadcast, so
            // remote is always false and broadcast is always true for this command.
            targetNetId = AmsAddressType.LocalSystemService;
            ipAddress = IPAddress.Broadcast;

            if (targetNetId.NetId == AmsNetId.Local)
            {
                remote = false;
            }
            else
            {
                remote = true;
            }

            if (ipAddress == IPAddress.Broadcast)
            {
                broadcast = true;
            }
            else
            {
                broadcast = false;
            }
        }

        /// <summary>
        /// Commands for asynchronous execution.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">The cancel.</param>
        protected override Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // The synchronous search runs on a pool thread; the token only stops it before it
            // starts, not once the ADS call is under way.
            return Task.Run(() => OnExecute(progress), cancel);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is broadcast.
        /// </summary>
        /// <value><c>true</c> if broadcast; otherwise, <c>false</c>.</value>
        public bool Broadcast
        {
            get { return broadcast; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is remote.
        /// </summary>
        /// <value><c>true</c> if this instance is remote; otherwise, <c>false</c>.</value>
        public bool Remote
        {
            get { return remote; }
        }

        /// <summary>
        /// Called when [execute].
        /// </summary>
        /// <returns></returns>
        protected override bool OnExecute(IProgressProvider progress)
        {
            exec(progress);
            SetSucceeded();
            return base.IsSucceeded;
        }

        /// <summary>
        /// Called when [undo].
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <returns>System.Boolean.</returns>
        protected override bool OnUndo(IProgressProvider progress)
        {
            return base.IsSucceeded;
        }

        /// <summary>
        /// Gets the result targets.
        /// </summary>
        /// <value>The route targets.</value>
        public ConfiguredRouteCollection RouteTargets
        {
            get { return result; }
        }

        void exec(IProgressProvider progress)
        {
            result = new ConfiguredRouteCollection();

            using (IAdsDisposableConnection client = new AdsClient())
            {
                // A 3000-byte buffer is used both to send the request and as the read length of
                // the reply.
                writeStream = new byte[3000];
                try
                {

                    lock (this)
                    {
                        // A fixed command GUID, sent as the payload of the request.
                        Guid cmdId = new Guid(0x7E0092CA, 0xE39E, 0x4116, 0x85, 0xD5, 0xB3, 0x2D, 0xFC, 0x26, 0xEE, 0xDA);

                        client.Connect(targetNetId.NetId, targetNetId.Port);
                        var data = cmdId.ToByteArray();
                        int count = data.GetLength(0);
                        // Only the 16 GUID bytes are written; the rest of the buffer is not sent.
                        data.CopyTo(writeStream.AsSpan(0, count));

                        // Index group 0x71 with offset 0 carries the GUID, and up to 3000 bytes of
                        // XML are read back.
                        var result = client.ReadWriteAsResult(0x71, 0, 3000, writeStream.AsMemory(0, count));
                        // An ADS error ends the search with an exception, leaving result as the
                        // empty collection made above.
                        result.ThrowOnError();
                        string xml;
                        StringMarshaler.Default.Unmarshal(result.Data.Span, out xml);
                        // The split result is not stored, so RouteTargets is always returned
                        // empty.
                        xml.Split(' ');
                    }
                }
                finally
                {
                    client.Dispose();
                }
            }
        }
    }
}
