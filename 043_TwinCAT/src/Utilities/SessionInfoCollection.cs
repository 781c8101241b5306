/*
 * A list of session entries that can also report the distinct configured routes those sessions
 * use.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Class SessionInfoCollection.
    /// </summary>
    public class SessionInfoCollection : List<SessionInfo>
    {

        public ICollection<ConfiguredRoute> Targets
        {
            get
            {
                ConfiguredRouteCollection targets = new ConfiguredRouteCollection();
                foreach (SessionInfo info in this)
                {
                    // Duplicates are dropped through the collection's Contains, so each route
                    // appears once in first-seen order; each call builds a new read-only
                    // collection.
                    if (!targets.Contains(info.Target))
                        targets.Add(info.Target);
                }
                return targets.AsReadOnly();
            }
        }

    }

}
