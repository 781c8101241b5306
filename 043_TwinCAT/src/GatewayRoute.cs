/*
 * Represents a route that is reached through a gateway. The base configured route is built from
 * the subroute, using the gateway protocol and no secure settings, and this class adds a reference
 * to the gateway route. Instances are created directly, copied, or read from a SubRoute XML
 * element, and every instance reports itself as a subroute.
 */
namespace TwinCAT
{
   using System;
   using System.Net;
   using System.Xml;
   using TwinCAT.Ads;

   /// <summary>RouteTarget of a subroute or gateway route.</summary>
   public class GatewayRoute : ConfiguredRoute, IGatewayRouteInfo
   {
      public const string XML_ROOT = "SubRoute";

      private IRouteAddressed _gateway;

      public GatewayRoute(IRouteAddressed subRoute, IRouteAddressed gateway, AmsNetId context)
            :base(subRoute, AdsSecureSettings.None, string.Empty, RouteProtocolType.Gateway, context)
      {
         if(subRoute == null)
         {
            throw new ArgumentNullException("subRoute");
         }
         if(gateway == null)
         {
            throw new ArgumentNullException("gateway");
         }

         _gateway = gateway;
      }

      /// <summary>
      /// The copy shares the same gateway object as the source rather than getting a new one.
      /// </summary>
      public GatewayRoute(GatewayRoute copy)
         : base(copy)
      {
         if (copy == null)
         {
            throw new ArgumentNullException("copy");
         }
         _gateway = copy._gateway;
      }

      internal GatewayRoute(AmsNetId context, XmlReader reader)
         :base(context)
      {
         if(context == null)
         {
            throw new ArgumentNullException();
         }
         if(reader == null)
         {
            throw new ArgumentNullException();
         }

         this.context = context;

         this.readXml(XML_ROOT, reader);
      }

      public override bool IsSubRoute => true;

      protected override bool readXmlElement(XmlReader reader)
      {
         bool ret = false;

         #region SubRoute

         if (!ret)
         {
            // route
            ret = base.readXmlElement(reader);
         }

         #endregion

         return ret;
      }

      public override ConfiguredRoute Clone()
      {
         return new GatewayRoute(this);
      }

      public IRouteAddressed Gateway => _gateway;

      /// <summary>
      /// Takes the first entry of the inherited IPAddresses list, so the route must have at least
      /// one address before this is read.
      /// </summary>
      public IPAddress GatewayIP => IPAddresses[0];

   }
}
