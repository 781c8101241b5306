/*
 * Sort comparers for lists of routes and related values. RouteTargetComparerBase picks a property
 * of each route according to the compare mode and hands the pair to an inner comparer chosen in
 * its constructor. Descending order is made by swapping the two arguments before comparing.
 * RouteTargetComparer adds a version comparer for the version modes, while BoolSorter and
 * VersionComparer order plain bools and versions. Each class also implements the non-generic
 * IComparer by casting its arguments.
 */
namespace TwinCAT
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Linq;
   using TwinCAT.Ads;

   public class BoolSorter : IComparer<Boolean>, IComparer
   {
      #region privates

      /// <summary>
      /// Ascending unless the constructor taking an order is used.
      /// </summary>
      private SortOrder _order = SortOrder.Ascending;

      #endregion

      public BoolSorter()
      {
      }

      public BoolSorter(SortOrder order)
      {
         this._order = order;
      }

      public SortOrder Order
      {
         get
         {
            return _order;
         }
      }

      #region IComparer<bool> Members

      /// <summary>
      /// Ascending puts false before true, e.g. Compare(false, true) is -1; descending inverts
      /// every sign.
      /// </summary>
      public int Compare(bool x, bool y)
      {
         if (_order == SortOrder.Ascending)
         {
            if (x == true && y == false)
            {
               return 1;
            }
            if (x == false && y == true)
            {
               return -1;
            }
            return 0;
         }
         else
         {
            if (x == true && y == false)
            {
               return -1;
            }
            if (x == false && y == true)
            {
               return 1;
            }
            return 0;
         }
      }

      #endregion

      #region IComparer Members

      /// <summary>
      /// Casting a null or non-bool argument throws.
      /// </summary>
      public int Compare(object x, object y)
      {
         return this.Compare((bool)x, (bool)y);
      }

      #endregion
   }

   public class RouteTargetComparerBase<E> : IComparer<E>, IComparer where E : RouteTarget
   {
      #region privates

      /// <summary>
      /// Set by the constructor for the string and NetId modes, and left null for the version modes
      /// until a derived class assigns it.
      /// </summary>
      protected IComparer innerComparer;
      protected SortOrder sortOrder;
      protected RouteTargetCompareMode mode;

      #endregion

      public RouteTargetComparerBase(SortOrder order, RouteTargetCompareMode compareMode)
      {
         this.sortOrder = order;
         this.mode = compareMode;

         // String and net id modes get their comparer here; version modes are left for a derived
         // class to set up, and any other mode throws.
         switch (compareMode)
         {
            case RouteTargetCompareMode.Name:
            case RouteTargetCompareMode.Address:
            case RouteTargetCompareMode.IP:
            case RouteTargetCompareMode.HostName:
               // String-valued modes compare case-insensitively by ordinal character value, so
               // "plc1" and "PLC1" are equal.
               innerComparer = StringComparer.OrdinalIgnoreCase;
               break;
            case RouteTargetCompareMode.NetId:
               innerComparer = new AmsNetIdComparer();
               break;
            case RouteTargetCompareMode.OSVersion:
            case RouteTargetCompareMode.TwinCATVersion:
               break;
            default:
               throw new NotSupportedException();
         }
      }

      public SortOrder Order => sortOrder;

      public RouteTargetCompareMode CompareMode => mode;

      #region IComparer<E> Members

      public virtual int Compare(E x, E y)
      {
         E a = null;
         E b = null;

         // Descending order swaps the operands, so Compare(x, y) returns what Compare(y, x) would
         // return in ascending order.
         if (sortOrder == SortOrder.Ascending)
         {
            a = x;
            b = y;
         }
         else
         {
            b = x;
            a = y;
         }

         switch (mode)
         {
            case RouteTargetCompareMode.Address:
               return innerComparer.Compare(a?.Address, b?.Address);
            case RouteTargetCompareMode.HostName:
               return innerComparer.Compare(a?.HostName, b?.HostName);
            case RouteTargetCompareMode.IP:
               // Only the first network interface's IP is used. Routes that are null or have no IP
               // compare as the empty string, so under OrdinalIgnoreCase they sort before any
               // route with an address when ascending.
               string ipA = string.Empty;
               if (a != null && a.IsIPSpecified)
               {
                  ipA = a.NetworkInterfaces.First().IP.ToString();
               }
               string ipB = string.Empty;
               if (b != null && b.IsIPSpecified)
               {
                  ipB = b.NetworkInterfaces.First().IP.ToString();
               }
               return innerComparer.Compare(ipA, ipB);
            case RouteTargetCompareMode.Name:
               return innerComparer.Compare(a?.Name, b?.Name);
            case RouteTargetCompareMode.NetId:
               return innerComparer.Compare(a?.NetId, b?.NetId);

            // Modes without a case here, which include the two version modes, report every pair as
            // equal.
            default:
               return 0;
         }
      }

      #endregion

      #region IComparer Members

      public int Compare(object x, object y)
      {
         // A null argument is passed through as null; an object of another type throws
         // InvalidCastException.
         return this.Compare((E)x, (E)y);
      }

      #endregion

   }

   public class RouteTargetComparer : RouteTargetComparerBase<ConfiguredRoute>
   {
      public RouteTargetComparer(SortOrder order, RouteTargetCompareMode mode)
         : base(order, mode)
      {
         // Runs after the base constructor, which leaves the comparer unset for these modes.
         switch (mode)
         {
            case RouteTargetCompareMode.OSVersion:
            case RouteTargetCompareMode.TwinCATVersion:
               innerComparer = new VersionComparer();
               break;
         }
      }

      public override int Compare(ConfiguredRoute x, ConfiguredRoute y)
      {
         // versions have to be seen differently
         if (mode == RouteTargetCompareMode.OSVersion || mode == RouteTargetCompareMode.TwinCATVersion)
         {
            return base.Compare(x, y);
         }

         return base.Compare(x, y);
      }
   }

   public class VersionComparer : IComparer<Version>, IComparer
   {
      #region IComparer<Version> Members

      /// <summary>
      /// Orders versions with Version.CompareTo; a null x compares equal to a null y and as greater
      /// than a non-null y.
      /// </summary>
      public int Compare(Version x, Version y)
      {
         if (x != null)
         {
            // A non-null x against a null y returns 1, since Version.CompareTo treats null as
            // smaller than any instance.
            return x.CompareTo(y);
         }
         else
         {
            if (y == null)
            {
               return 0;
            }
            else
            {
               return 1;
            }
         }
      }

      #endregion

      #region IComparer Members

      public int Compare(object x, object y)
      {
         return Compare((System.Version)x, (System.Version)y);
      }

      #endregion
   }
}
