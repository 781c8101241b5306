using System;
using System.Threading;

using TwinCAT.Core;
using TwinCAT.Ads;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Commands;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Base command for accessing ADS devices as a SystemServiceCommand.
    /// </summary>
    public abstract class AdsSystemServiceCommand : SystemServiceCommand, IAdsCommand
    {
        #region Fields

        /// <summary>
        /// The ADS address.
        /// </summary>
        protected AmsAddress address;
        /// <summary>
        /// The timeout value.
        /// </summary>
        protected int communicationTimeout;
        /// <summary>
        /// The force flag.
        /// </summary>
        protected bool force = false;
        /// <summary>
        /// The current ADS session.
        /// </summary>
        protected AdsSession session = null;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSystemServiceCommand" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="address">The address.</param>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="context">The context.</param>
        protected AdsSystemServiceCommand(string name, AmsAddress address, bool force, SystemServiceContext context)
            : base(name, context)
        {
            // A null address is rejected so session lookup always has a key.
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }
            this.address = address;
            this.force = force;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSystemServiceCommand"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="session">The ADS session.</param>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="context">The context.</param>
        protected AdsSystemServiceCommand(string name, AdsSession session, bool force, SystemServiceContext context)
            : base(name, context)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            // The address is taken from the session, so later lookups and releases use the same
            // key.
            this.address = session.Address;
            this.force = force;
            this.session = session;
        }

        #endregion Constructors

        #region IDisposable

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free other state (managed objects).
                this.ReleaseSession();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region IAdsCommand Members

        /// <summary>
        /// Gets the ads address.
        /// </summary>
        /// <value>The address.</value>
        public AmsAddress Address
        {
            get
            {
                return this.address;
            }
        }

        /// <summary>
        /// Gets or sets the timeout value in ms.
        /// </summary>
        /// <value>The timeout in ms.</value>
        public int Timeout
        {
            get
            {
                return this.communicationTimeout;
            }
            set
            {
                // Only stored here; it takes effect in the timeout setters and the cancellation
                // token created at execution.
                if (value != this.communicationTimeout)
                {
                    this.communicationTimeout = value;
                }
            }
        }

        /// <summary>
        /// Creates the cancellation token.
        /// </summary>
        /// <returns>A CancellationToken source with timeout.</returns>
        protected override CancellationToken CreateCancellationToken()
        {
            // The token cancels after the communication timeout in milliseconds. The source is not
            // disposed here.
            var source = new CancellationTokenSource(communicationTimeout);
            return source.Token;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="AdsSystemServiceCommand" /> is force.
        /// </summary>
        /// <value><c>true</c> if force; otherwise, <c>false</c>.</value>
        public bool Force
        {
            get
            {
                return this.force;
            }
            set
            {
                if (value != this.force)
                {
                    this.force = value;
                }
            }
        }

        /// <summary>
        /// Gets the ADS session.
        /// </summary>
        /// <value>The session.</value>
        public AdsSession Session
        {
            get
            {
                // Throws after disposal instead of recreating a session for a disposed command.
                if (this.Disposed)
                {
                    throw new ObjectDisposedException("AdsSystemServiceCommand");
                }
                // The session is looked up or created lazily on first access.
                if (this.session == null)
                {
                    this.GetSession();
                }
                return this.session;
            }
        }

        /// <summary>
        /// Gets the ADS Session.
        /// </summary>
        /// <returns>The session.</returns>
        public AdsSession GetSession()
        {
            var isOnline = GetSessions().OnlineMode;
            // An existing session for this address is reused; otherwise a new one is created with
            // this command as owner.
            if (!GetSessions().TryGetSession(this.address, out this.session))
            {
                this.session = GetSessions().CreateSession(this.address, this);
            }

            return this.session;
        }

        /// <summary>
        /// Releases the ADS session.
        /// </summary>
        public void ReleaseSession()
        {
            // Only the owning command disposes the session; other commands just drop their
            // reference.
            if (GetSessions().RemoveIfOwned(this.address, this) && (this.session != null))
            {
                this.session.Dispose();
            }

            // Cleared in every case, so a later Session access fetches the session again.
            this.session = null;
        }
        #endregion
    }
}
