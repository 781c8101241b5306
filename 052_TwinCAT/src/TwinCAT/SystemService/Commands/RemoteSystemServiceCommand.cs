using System.Threading;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Base of the commands that talk to the system service (port 10000) of a target system.
    /// </summary>
    public abstract class RemoteSystemServiceCommand : SystemServiceCommand
    {
        private readonly AmsNetId _netId;
        private TimeSpan _timeout;

        protected RemoteSystemServiceCommand(string name, AmsNetId netId, SystemServiceContext context)
            : base(name, context)
        {
            _netId = netId ?? throw new ArgumentNullException(nameof(netId));
            _timeout = this.GetCommunicationService().CommunicationTimeout;
        }

        /// <summary>Gets the target system.</summary>
        public AmsNetId NetId => _netId;

        /// <summary>Gets or sets the timeout of the command's requests.</summary>
        public TimeSpan Timeout
        {
            get => _timeout;
            set => _timeout = value;
        }

        /// <summary>
        /// Gets the route to the target; throws <see cref="TargetNotConnectedException"/> if the local
        /// system service cannot reach it.
        /// </summary>
        protected IRoute GetRoute()
            => systemService.LookupReachableRoute(_netId) ?? throw new TargetNotConnectedException(_netId);

        /// <summary>
        /// Gets the connection to the target's system service, creating a session owned by this command if there is none.
        /// </summary>
        protected AdsConnection GetSystemServiceConnection() => GetSystemServiceConnection(_netId);

        /// <summary>
        /// Gets a token that cancels with <paramref name="cancel"/> or after the <see cref="Timeout"/>.
        /// </summary>
        protected CancellationToken GetTimeoutCancel(CancellationToken cancel)
            => CancellationTokenSource.CreateLinkedTokenSource(cancel, new CancellationTokenSource(_timeout).Token).Token;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GetSessions().RemoveOwned(this);
            }
            base.Dispose(disposing);
        }
    }
}
