/*
 * Reads the list of Ethernet adapters from a target's system service over ADS and stores it for
 * the caller. Execution opens a session for the target address if one is missing, reads the
 * adapter data in two steps (its byte length, then the data), and then removes the sessions this
 * command owns. The parsed collection is exposed read-only through ResultAdapters.
 */
namespace TwinCAT.SystemService.Commands
{
    using System;
    using System.Buffers.Binary;
    using TwinCAT;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Network;
    using TwinCAT.Services;

    public class GetEthernetAdaptersCommand : Command
    {
        /// <summary>
        /// Target NetId paired with the system service port; it is also the key for finding and
        /// creating the session.
        /// </summary>
        private readonly AmsAddress _address;
        /// <summary>
        /// Stays null until a read succeeds, so ResultAdapters returns null before execution or
        /// after a failure.
        /// </summary>
        private NetworkAdapterCollection _adapters;
        private readonly AmsAddressType localAddress = AmsAddressType.LocalSystemService;

        public GetEthernetAdaptersCommand(AmsNetId netID, CommandContext context)
            : base(nameof(GetEthernetAdaptersCommand), context)
        {
            this._address = new AmsAddress(netID, AmsPort.SystemService);
        }

        public AmsNetId TargetNetID => this._address.NetId;

        CommunicationService GetCommunication()
            => PlugInFramework.SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();

        AdsSessions GetSessions()
            => this.GetCommunication().EnsureSessions();


        /// <summary>
        /// The order matters: init must create the session before the reads, and close runs only
        /// after they succeed. Any exception is caught and only turns into a false result.
        /// </summary>
        protected override bool OnExecute(IProgressProvider progress)
        {
            this.init();
            try
            {
                this._adapters = this.adsGetEthernetAdapters();
                this.close();
                SetSucceeded(true);
            }
            catch (Exception ex)
            {
                SetSucceeded(false);
            }
            return IsSucceeded;
        }

        public ReadOnlyNetworkAdapterCollection ResultAdapters => this._adapters?.AsReadOnly();


        void init()
        {
            // create a session if it's not there already
            if (!GetSessions().Contains(this._address))
            {
                GetSessions().CreateSession(this._address, this);
            }
        }


        void close()
        {
            // Removes only the sessions owned by this command, so a session that already existed
            // before init is left in place.
            this.GetSessions().RemoveOwned(this);
        }

        NetworkAdapterCollection adsGetEthernetAdapters()
        {
            // first read the size of the data
            var connection = GetSessions()[this._address].EnsureConnection();
            // Both reads use the same index group and offset: first with a four-byte length to get
            // the size, then with that size to get the whole block.
            var resultSize = connection.ReadAsResult(0x2BD, 1, sizeof(int));
            resultSize.ThrowOnError();
            var size = BinaryPrimitives.ReadInt32LittleEndian(resultSize.Data.Span);

            var resultData = connection.ReadAsResult(0x2BD, 1, size);
            resultData.ThrowOnError();
            // Parses the whole returned span into adapters; a failed sub-read has already thrown
            // in ThrowOnError, which OnExecute catches.
            return new NetworkAdapterCollection(resultData.Data.Span, true);
        }
    }
}
