using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Base of the commands that send one request to the system service (port 10000) of each of several systems.
    /// </summary>
    public abstract class SystemServiceTargetsCommand : SystemServiceCommand
    {
        private readonly List<AmsNetId> _netIds;

        protected SystemServiceTargetsCommand(string name, ICollection<AmsNetId> netIds, SystemServiceContext context)
            : base(name, context)
        {
            _netIds = new List<AmsNetId>(netIds ?? throw new ArgumentNullException(nameof(netIds)));
        }

        /// <summary>Gets the systems.</summary>
        public IList<AmsNetId> NetIds => _netIds.AsReadOnly();

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var sessions = GetSessions();
            try
            {
                foreach (var netId in _netIds)
                {
                    var result = await OnRequestAsync(GetSystemServiceConnection(netId), cancel).ConfigureAwait(false);
                    result.ThrowOnError();
                }
            }
            finally
            {
                sessions.RemoveOwned(this);
            }
            SetSucceeded(true);
            return IsSucceeded;
        }

        /// <summary>Sends the request to one system service.</summary>
        protected abstract Task<ResultAds> OnRequestAsync(AdsConnection connection, CancellationToken cancel);
    }
}
