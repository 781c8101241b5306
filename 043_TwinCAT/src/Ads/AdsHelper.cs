using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// ADS Helper class.
    /// </summary>
    public static class AdsHelper
    {
        /// <summary>
        /// Checks wether addressA is same target as addressB.
        /// </summary>
        /// <param name="addressA">Ams Net Id A.</param>
        /// <param name="addressB">Ams Net Id B.</param>
        /// <returns> <c>true</c> if same target.  <c>false</c>otherwise.</returns>
        public static bool IsSameTarget(AmsNetId addressA, AmsNetId addressB)
        {
            if (addressA == null)
            {
                // Null is rejected here, unlike IsEqual, which just returns false for a null first
                // argument.
                throw new ArgumentNullException("addressA");
            }

            if (addressB == null)
            {
                throw new ArgumentNullException("addressB");
            }

            // Exact equality wins first; the two checks below only treat the localhost id as
            // matching any id that reports IsLocal.
            if (!IsEqual(addressA, addressB))
            {
                // check for duplication of the "localhost" network id
                if (addressA.IsLocal && (addressB == AmsNetId.LocalHost))
                {
                    return true;
                }
                if (addressA == AmsNetId.LocalHost && addressB.IsLocal)
                {
                    return true;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks wether two AmsNetIds are equal.
        /// </summary>
        /// <param name="addressA">Ams Net Id A.</param>
        /// <param name="addressB">Ams Net Id B.</param>
        /// <returns> <c>true</c> if equal.  <c>false</c>otherwise.</returns>
        public static bool IsEqual(AmsNetId addressA, AmsNetId addressB)
        {
            if (addressA == null)
            {
                return false;
            }
            // addressB may be null here; the result then depends on AmsNetId.Equals.
            return addressA.Equals(addressB);
        }
    }
}
