/*
 * Serves as the base for commands aimed at one ADS target. It holds the target address, a
 * communication timeout and a force flag, and gets an AdsSession for that address from the shared
 * registry returned by GetSessions. The Session getter calls GetSession, which defers to the
 * overridable OnGetSession: a session already registered for the address is reused, otherwise
 * CreateSession builds one with this command passed in. Releasing disposes the session only when
 * RemoveIfOwned(address, this) returns true, and disposal with disposing set releases before the
 * base class disposes.
 */
namespace TwinCAT.Utilities.Commands
{
    using System;

    using TwinCAT.Ads;

    using TwinCAT.Core;

    public abstract class AdsCommand : CommunicationServiceCommand, IAdsCommand
    {
        protected AmsAddress address;
        protected int timeout;
        protected bool force;
        protected AdsSession? session;

        /// <summary>
        /// The address must not be null. The timeout is not set here, so it stays 0 until a
        /// subclass or the Timeout setter assigns it.
        /// </summary>
        protected AdsCommand(string name, AmsAddress address, bool force, CommandContext context)
            : base(name, context)
        {
            if (address == null)
                throw new ArgumentNullException("address");

            this.address = address;
            this.force = force;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The session is released before base disposal, so a session this command owns is
                // disposed together with the command.
                ReleaseSession();
            }
            base.Dispose(disposing);
        }

        public AmsAddress Address => address;

        public int Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                if (value != timeout)
                {
                    timeout = value;
                }
            }
        }

        public bool Force
        {
            get { return force; }
            set
            {
                if (value != force)
                {
                    force = value;
                }
            }
        }

        public AdsSession Session
        {
            get
            {
                // After disposal the getter returns null instead of fetching a new session.
                if (Disposed)
                    return null;

                // The session is fetched lazily on first access, and again after ReleaseSession
                // has cleared the field.
                if (session == null)
                {
                    GetSession();
                }
                return session;
            }
        }

        public AdsSession? GetSession()
        {
            return OnGetSession();
        }

        protected virtual AdsSession? OnGetSession()
        {
            var sessions = GetSessions();
            var onlineMode = sessions.OnlineMode;

            // TryGetSession writes straight into the session field; if it fails, the created
            // session replaces it.
            if (!sessions.TryGetSession(address, out session))
            {
                session = sessions.CreateSession(address, this);
            }
            return session;
        }

        public void ReleaseSession()
        {
            OnReleaseSession();
        }

        protected virtual void OnReleaseSession()
        {
            var sessions = GetSessions();

            // A session taken from the registry but not removed here is left undisposed. The field
            // is cleared in either case, so the next access fetches again.
            if (sessions.RemoveIfOwned(address, this))
            {
                if (session != null)
                {
                    session.Dispose();
                }
            }
            session = null;
        }

    }
}
