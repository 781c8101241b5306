using System;
using System.Collections;
using System.Collections.Generic;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Ams Net ID Comparer class.
    /// </summary>
    public class AmsNetIdComparer : System.Collections.Generic.IComparer<AmsNetId>, System.Collections.IComparer
    {
        #region IComparer<AmsNetId> Members

        /// <summary>
        /// Compares two objects.
        /// </summary>
        /// <param name="x">Ams Net ID X.</param>
        /// <param name="y">Ams Net ID Y.</param>
        /// <returns>Returns an <see cref="int"/> value representing the comparison.</returns>
        public int Compare(AmsNetId x, AmsNetId y)
        {
            if (x == null)
            {
                // Nulls are refused instead of sorting first, so lists with null ids cannot be
                // sorted with this comparer.
                throw new System.ArgumentNullException("x");
            }
            if (y == null)
            {
                throw new System.ArgumentNullException("y");
            }
            return x.CompareTo(y);
        }

        #endregion

        #region IComparer Members

        /// <summary>
        /// Compares two objects.
        /// </summary>
        /// <param name="x">Ams Net ID X.</param>
        /// <param name="y">Ams Net ID Y.</param>
        /// <returns>Returns an <see cref="int"/> value representing the comparison.</returns>
        public int Compare(object x, object y)
        {
            // The casts throw InvalidCastException for non-AmsNetId arguments; nulls reach the
            // typed overload and throw there.
            return  this.Compare((AmsNetId)x, (AmsNetId)y);
        }

        #endregion
    }
}
