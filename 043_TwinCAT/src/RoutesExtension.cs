/*
 * Extension methods that turn a sequence of routes into lists or strings of their NetIds, AMS
 * addresses, names or one-line descriptions, each keeping the input order.
 */
using System.Collections.Generic;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT
{
   public static class RoutesExtension
   {
      public static IList<AmsAddress> ToAddresses(this IEnumerable<IRoute> coll, AmsPort port)
      {
         List<AmsAddress> ret = new List<AmsAddress>();
         foreach (IRoute route in coll)
         {
            // Every address uses the same port, so three routes with port P give three addresses
            // that differ only in NetId.
            AmsAddress addr = new AmsAddress(route.NetId, port);
            ret.Add(addr);
         }
         return ret;
      }

      public static IList<AmsNetId> ToNetIds(this IEnumerable<IRoute> coll)
      {
         List<AmsNetId> ret = new List<AmsNetId>();
         foreach (IRoute route in coll)
         {
            ret.Add(route.NetId);
         }
         return ret;
      }

      public static IList<string> Dump(this IEnumerable<IRoute> coll)
      {
         List<string> ret = new List<string>();
         foreach (IRoute route in coll)
         {
            // A null entry gives an empty string through the null check in Dump(IRoute) and is
            // left out of the result.
            string str = route.Dump();
            if (!string.IsNullOrEmpty(str))
            {
               ret.Add(str);
            }
         }
         return ret;
      }

      /// <summary>One line describing the route (name, NetId and, for addressed routes, the address).</summary>
      public static string Dump(this IRoute route)
      {
         if (route == null) return string.Empty;
         return route is IRouteAddressed addressed
            ? $"{route.Name} ({route.NetId}, {addressed.Address})"
            : $"{route.Name} ({route.NetId})";
      }

      public static IList<string> ToNames(this IEnumerable<IRoute> coll)
      {
         List<string> ret = new List<string>();
         foreach (IRoute route in coll)
         {
            // A null route in the sequence throws here, while a route with a null name adds a null
            // entry.
            ret.Add(route.Name);
         }
         return ret;
      }

      /// <summary>Lists all routes in a single string. </summary>
      /// <param name="coll">The collection.</param>
      public static string AsNames(this IEnumerable<IRoute> coll)
      {
         // Joins with a bare comma, e.g. names A and B give "A,B"; null names become empty strings
         // in the join.
         return string.Join(",", coll.ToNames());
      }

      /// <summary>Lists all routes in a single string. </summary>
      /// <param name="coll">The collection.</param>
      public static string AsNamesWithNetId(this IEnumerable<IRoute> coll)
      {
         StringBuilder sb = new StringBuilder();
         bool first = true;
         foreach (IRoute route in coll)
         {
            // The first flag puts the ", " separator only between items, so routes A and B give "A
            // (idA), B (idB)", and an empty sequence gives an empty string.
            if (first)
            {
               sb.Append($"{route.Name} ({route.NetId})");
               first = false;
            }
            else
            {
               sb.Append($", {route.Name} ({route.NetId})");
            }
         }
         return sb.ToString();
      }
   }

}
