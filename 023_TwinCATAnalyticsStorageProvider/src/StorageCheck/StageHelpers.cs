/*
 * Yields each nonzero CheckStages value whose bits are all set in the mask, in the order
 * Enum.GetValues returns them.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    public static class StageHelpers
    {
        public static IEnumerable<CheckStages> FlagsInMask(CheckStages mask)
        {
            foreach (CheckStages value in Enum.GetValues(typeof(CheckStages)))
            {
                // Skip the zero flag if it’s defined
                long v = Convert.ToInt64(value);
                if (v == 0) continue;

                // A combined value is yielded only when every one of its bits is in the mask.
                if ((Convert.ToInt64(mask) & v) == v)
                    yield return value;
            }
        }
    }
}
