/*
 * Supplies comparers for sorting EtherCATBoxBase lists. One defers to the box's own CompareTo, and
 * two order boxes by revision strings, ignoring case. The static properties build a new comparer
 * on every get.
 */
using System;
using System.Collections.Generic;
using EtherCAT;

namespace TwinCAT.SystemManager.Compare
{
    public static class BoxComparer
    {
        public static IComparer<EtherCATBoxBase> AddressComparer
        {
            get
            {
                return (new AddressComparer());
            }
        }

        public static IComparer<EtherCATBoxBase> ShortProductRevisionComparer
        {
            get
            {
                return (new ShortProductRevisionComparer());
            }
        }
    }

    public class AddressComparer : IComparer<EtherCATBoxBase>
    {
        #region IComparer<EtherCATBoxBase> Members

        /// <summary>
        /// A null x sorts before any non-null y (-1) and equals a null y (0). Otherwise
        /// EtherCATBoxBase.CompareTo decides, and it puts a null y first.
        /// </summary>
        public int Compare(EtherCATBoxBase x, EtherCATBoxBase y)
        {
            if (x != null)
            {
                return x.CompareTo(y);
            }
            else
            {
                if (!Object.Equals(x, y))
                {
                    return -1;
                }
            }
            return 0;
        }

        #endregion
    }

    public class ShortProductRevisionComparer : IComparer<EtherCATBoxBase>
    {
        #region IComparer<EtherCATBoxBase> Members

        public int Compare(EtherCATBoxBase x, EtherCATBoxBase y)
        {
            // A null box passes a null string, which StringComparer orders before any string, so
            // nulls sort first; "Rev1" and "rev1" compare as 0.
            return StringComparer.OrdinalIgnoreCase.Compare(x?.ShortProductRevision, y?.ShortProductRevision);
        }

        #endregion
    }

    public class ProductRevisionComparer : IComparer<EtherCATBoxBase>
    {
        #region IComparer<EtherCATBoxBase> Members

        public int Compare(EtherCATBoxBase x, EtherCATBoxBase y)
        {
            // Unlike the other comparers, nulls sort last here: a null x returns 1 and a null y
            // returns -1.
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                return 1;
            }

            if (y == null)
            {
                return -1;
            }

            return StringComparer.OrdinalIgnoreCase.Compare(x.ProductRevision, y.ProductRevision);
        }

        #endregion
    }
}
