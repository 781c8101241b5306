/*
 * Collection of RegisteredRoute entries built on RouteTargetCollectionBase, which holds the list
 * and the equality Comparer used here. It adds ways to flatten the routes, and optionally each
 * route's SubRoutes, into NetId or AmsAddress lists. It also tests membership by route or by
 * NetId. Constructors without a comparer use RouteTargetEqualityComparer<RegisteredRoute>.Default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis ;
using TwinCAT.Ads;
using System.ComponentModel;

namespace TwinCAT
{
    public class RegisteredRouteCollection : RouteTargetCollectionBase<RegisteredRoute,RegisteredRouteCollection>
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RegisteredRouteCollection()
            : base(RouteTargetEqualityComparer<RegisteredRoute>.Default)
        { }

        public RegisteredRouteCollection( IEqualityComparer<RegisteredRoute> comparer )
            : base( comparer )
        {}


        public RegisteredRouteCollection( IEnumerable<RegisteredRoute> coll )
            : base( coll, RouteTargetEqualityComparer<RegisteredRoute>.Default)
        {}


        public RegisteredRouteCollection(IEnumerable<RegisteredRoute> coll, IEqualityComparer<RegisteredRoute> comparer)
            : base( coll, comparer )
        {}

        #endregion

        public IList<AmsNetId> ToNetIds( bool includeSubRoutes )
        {
            // Each route's NetId comes before those of its sub-routes, and duplicates are kept.
            // For example, route A with sub-routes B and C, followed by route D, gives [A, B, C,
            // D]; with includeSubRoutes false it gives [A, D].
            List<AmsNetId> result = new List<AmsNetId>() ;
            foreach(RegisteredRoute route in list)
            {
                result.Add(route.NetId) ;
                if (includeSubRoutes)
                {
                    foreach(SubRoute subroute in route.SubRoutes)
                        result.Add(subroute.NetId) ;
                }
            }

            return result ;
        }


        /// <summary>
        /// Hidden from editor member lists. It follows the same order as ToNetIds but pairs every
        /// NetId with AmsPort.SystemService.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        public IList<AmsAddress> ToAddresses( bool includeSubRoutes )
        {
            List<AmsAddress> result = new List<AmsAddress>() ;
            foreach(RegisteredRoute route in list)
            {
                result.Add(new AmsAddress(route.NetId, AmsPort.SystemService)) ;
                if (includeSubRoutes)
                {
                    foreach(SubRoute subroute in route.SubRoutes)
                        result.Add(new AmsAddress(subroute.NetId, AmsPort.SystemService)) ;
                }
            }

            return result ;
        }


        /// <summary>
        /// Does this collection contain a specified route?
        /// Only addresses are being compared.
        /// </summary>
        /// <param name="route">The route to check, either a <see cref="RegisteredRoute"/> or <see cref="SubRoute"/></param>
        /// <param name="checkSubRoutes">If the contained route is a registered route, should also the subroutes be checked?</param>
        /// <returns>true if the address or address+pathname exist in the collection.</returns>
        public bool Contains(RouteTarget route, bool checkSubRoutes)
        {
            // A RegisteredRoute is matched only against top-level entries, using Comparer, and
            // checkSubRoutes is ignored. A SubRoute is searched for only when checkSubRoutes is
            // true and otherwise yields false. Any other type, or null, returns false.
            if (route is RegisteredRoute)
            {
                foreach(RegisteredRoute r in list)
                {
                    if (Comparer.Equals(r, (RegisteredRoute)route))
                        return true ;
                }
            }
            else if (route is SubRoute)
            {
                if (checkSubRoutes)
                {
                    foreach(RegisteredRoute r in list)
                    {
                        foreach(SubRoute sr in r.SubRoutes)
                        {
                            // Uses SubRoute's two-argument Equals overload with false as its first
                            // argument.
                            if (sr.Equals(false, route))
                                return true ;
                        }
                    }
                }
            }
            else
                return false ;

            return false ;
        }

        /// <summary>
        /// Return true if any of the routes contain the netId.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="checkSubRoutes"></param>
        /// <returns></returns>
        public bool Contains(AmsNetId netId, bool checkSubRoutes)
        {
            foreach(RegisteredRoute r in list)
            {
                // Compares with the AmsNetId == operator, testing each route before its sub-routes
                // and stopping at the first match.
                if (r.NetId == netId)
                    return true ;

                if (checkSubRoutes)
                {
                    foreach(SubRoute subRoute in r.SubRoutes)
                    {
                        if (subRoute.NetId == netId)
                            return true ;
                    }
                }
            }
            return false ;
        }


    }
}
