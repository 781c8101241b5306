/*
 * Supplies equality rules for routes, from reference identity and plain Equals through NetId and
 * NetId-plus-name matching to a full comparison of configured routes. One shared instance of each
 * is exposed through the static fields, ready to be passed to the route collections as their
 * comparer.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT
{
    public static class RouteTargetEqualityComparer<E> where E : class, IRoute
    {
        public static RouteTargetDefaultComparer<E> Default = new RouteTargetDefaultComparer<E>();
        public static RouteTargetFullComparer<E> Full = new RouteTargetFullComparer<E>();
        public static RouteTargetNetIdComparer<E> NetId = new RouteTargetNetIdComparer<E>();
        public static RouteTargetNameNetIdComparer<E> NameNetId = new RouteTargetNameNetIdComparer<E>();
        public static RouteTargetReferenceComparer<E> Reference = new RouteTargetReferenceComparer<E>();
    }

    public class RouteTargetReferenceComparer<E> : IEqualityComparer<E> where E : class, IRoute
    {
        #region IEqualityComparer<E> Members

        public bool Equals(E x, E y)
        {
            // E is constrained to class, so == here compares references and ignores any Equals
            // override.
            return (x == y);
        }

        public int GetHashCode(E target)
        {
            // Equal references always give the same hash, even when the type overrides
            // GetHashCode.
            return target.GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// This RouteTargetDefaultComparer compares routes with the default comparers
    /// </summary>
    /// <typeparam name="E"></typeparam>
    public class RouteTargetDefaultComparer<E> : IEqualityComparer<E> where E : class, IRoute
    {
        #region IEqualityComparer<E> Members

        public bool Equals(E x, E y)
        {
            // A null x is never equal to anything, not even a null y.
            if (x == null) return false;
            return x.Equals(y);
        }

        public int GetHashCode(E target)
        {
            return target.GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// This RouteTargetFullComparer compares configured routes with the complete scope!
    /// </summary>
    /// <typeparam name="E"></typeparam>
    public class RouteTargetFullComparer<E> : IEqualityComparer<E> where E : class, IRoute
    {
        #region IEqualityComparer<E> Members

        public bool Equals(E x, E y)
        {
            ConfiguredRoute cx = x as ConfiguredRoute;
            ConfiguredRoute cy = y as ConfiguredRoute;

            if (cx != null && cy != null)
            {
                // When both are ConfiguredRoute, their Equals overload is called with true as the
                // first argument; mixed or other route types fall back to plain Equals.
                return cx.Equals(true, cy);
            }

            return x.Equals(y);
        }

        public int GetHashCode(E target)
        {
            ConfiguredRoute c = target as ConfiguredRoute;

            if (c != null)
            {
                // Follows the same branch as Equals: ConfiguredRoute instances hash through
                // GetHashCode(true), all others through GetHashCode().
                return c.GetHashCode(true);
            }
            return target.GetHashCode();
        }

        #endregion
    }

    public class RouteTargetNetIdComparer<E> : IEqualityComparer<E> where E : class, IRoute
    {
        #region IEqualityComparer<E> Members

        public bool Equals(E x, E y)
        {
            // if both are real targets...
            if (x != null && y != null)
            {
                // ... they are equal if their NetIds are equal ...
                return x.NetId.Equals(y.NetId);
            }
            // else if neither is real...
            else if (x == null)
            {
                return (y == null);
            }
            // else must be x != null && y == null
            else
            {
                return false;
            }
        }
        public int GetHashCode(E target)
        {
            // Hashes only the NetId, the one field Equals looks at.
            return target.NetId.GetHashCode();
        }
        #endregion
    }

    public class RouteTargetNameNetIdComparer<E> : IEqualityComparer<E> where E : class, IRoute
    {
        #region IEqualityComparer<E> Members

        public bool Equals(E x, E y)
        {
            bool res = false;
            // if both are real targets...
            if (x != null && y != null)
            {
                // ... they are equal if NetId and name are equal ...
                res = x.NetId.Equals(y.NetId);
                if (res)
                {
                    // Names are compared only once the NetIds match, ignoring case: "Plc" and
                    // "PLC" with the same NetId are equal.
                    res = StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name) == 0;
                }
            }
            // else if neither is real...
            else if (x == null)
            {
                res = (y == null);
            }
            // else must be x != null && y == null
            else
            {
                res = false;
            }
            return res;
        }
        public int GetHashCode(E target)
        {
            // Hashing the NetId alone stays consistent, since pairs equal here always share a
            // NetId; names that differ only by case need no extra handling.
            return target.NetId.GetHashCode();
        }
        #endregion
    }
}
