/*
 * Event data carrying two links, exposed as ILink through Created and Removed and fixed at
 * construction.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    public class LinkChangedEventArgs : EventArgs
    {
        public ILink Created { get; private set; }
        public ILink Removed { get; private set; }

        internal LinkChangedEventArgs(Link created, Link removed)
        {
            Created = created;
            Removed = removed;
        }
    }
}
