/*
 * Represents a route entry built from a marshalled router transport-port record. It reports its
 * security from the record's Secured attribute bit.
 */
using System;
using TwinCAT.TypeSystem;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;
using TwinCAT.Core;
using TwinCAT.Services;
using TwinCAT.Ads;
using TwinCAT.Router.Native;

namespace TwinCAT.Router
{
    public class RemoteRoute : RouteTarget, IRouteSecureable
    {
        AmsPortAttributes _portAttributes;

        internal RemoteRoute(RouterTpPortIn marshalled, AmsNetId context)
            : base(marshalled.Name, marshalled.NetId, context)
        {
            _portAttributes = marshalled.Attributes;
        }

        /// <summary>
        /// Is secure or not
        /// </summary>
        public bool IsSecure
        {
            // Bit test against the port attributes copied from the marshalled record in the
            // constructor.
            get { return (_portAttributes & AmsPortAttributes.Secured) != 0; }
        }

        public AdsSecureSettings Security
        {
            get
            {
                if (IsSecure)
                {
                    // Every secured route reports this one setting; no other secure setting is
                    // returned here.
                    return AdsSecureSettings.BasicEmbedd5Old;
                }
                else
                {
                    return AdsSecureSettings.None;
                }
            }
        }

        public string FingerPrint
        {
            // Always the empty string, whatever the security state.
            get { return String.Empty; }
        }
    }
}
