/*
 * Borrows an ADS session for an AMS address for the span of a using block. The constructor reuses
 * a session already in CommunicationService's set, or creates one tagged with the given owner and
 * remembers that it did. Dispose removes the session only in that second case, through
 * RemoveIfOwned with the same owner. After Dispose, Session and Connection return null.
 */
using System;
using TwinCAT.Ads;

namespace TwinCAT.Services
{
    public class OwnedSessionAdder : IDisposable
    {
        public OwnedSessionAdder(AmsAddress address, object? owner)
        {
            // Throws if CommunicationService has no instance or its sessions have not been created
            // yet.
            AdsSessions sessions = CommunicationService.GetInstanceOrThrow().EnsureSessions();

            _address = address;
            _owner = owner;

            // A reused session stays in the set after Dispose, because _sessionOwner remains
            // false.
            if (!sessions.TryGetSession(address, out _session)) {
                _sessionOwner = true;
                _session = sessions.CreateSession(address, owner);
            }
        }

        bool _sessionOwner;
        object? _owner;


        #region AmsSessionContainer Members

        public AdsSession? Session
        {
            get { return _session; }
        }
        #endregion


        #region IDisposable Members

        private bool _disposed = false;

        ~OwnedSessionAdder()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing, so a session created here is removed only by an
            // explicit Dispose.
            if (disposing) {
                if (_sessionOwner) {
                    var comService = CommunicationService.Instance;
                    if (comService?.Sessions != null) {
                        comService.Sessions.RemoveIfOwned(_address, _owner);
                    }
                }
                _sessionOwner = false;
                _session = null;
            }
        }

        public void Dispose()
        {
            if (!_disposed) {
                Dispose(true);

                // Mark this class as disposed to avoid multiple
                // disposes.
                _disposed = true;

                // Take this object off the finalization queue and prevent finalization code for this
                // object from executing a second time.
                GC.SuppressFinalize(this);
            }
        }

        AmsAddress _address;
        AdsSession? _session;
        #endregion


        #region IDispatcherContainer Members

        public AdsConnection? Connection
        {
            get { return _session?.Connection; }
        }
        #endregion

    }
}
