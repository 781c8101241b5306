/*
 * Serializes routes to JSON, writing only the fields each route supports. ToJson probes the route
 * for the addressed, NIC, secureable and broadcast interfaces and adds their properties when
 * present. RouteJsonConverter2 plugs that into System.Text.Json for writing only.
 */
namespace TwinCAT.Utilities.Json
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;

    public static class RouteJson2Extension
    {
        public static JsonObject ToJson(this IRoute route)
        {
            var routeAddressed = route as IRouteAddressed;
            var routeNicAddress = route as IRouteNICAddress;
            var routeSecureable = route as IRouteSecureable;
            var broadcastRoute = route as IBroadcastRoute;
            var json = new JsonObject
            {
                ["name"] = route.Name,
                ["netId"] = route.NetId.ToString()
            };
            // isLocal and isSecure are written only when true, and fingerPrint and FQDNName only
            // when non-empty. A route implementing none of the probed interfaces yields just name
            // and netId.
            if (route.IsLocal)
            {
                json["isLocal"] = route.IsLocal;
            }
            if (routeAddressed != null)
            {
                json["address"] = routeAddressed.Address;
            }
            if (routeSecureable != null)
            {
                if (!string.IsNullOrEmpty(routeSecureable.FingerPrint))
                {
                    json["fingerPrint"] = routeSecureable.FingerPrint;
                }
                if (routeSecureable.IsSecure == true)
                {
                    json["isSecure"] = routeSecureable.IsSecure;
                }
            }

            if (routeNicAddress != null && !string.IsNullOrEmpty(routeNicAddress.FQDNName))
            {
                json["FQDNName"] = routeNicAddress.FQDNName;
            }
            // Broadcast routes also carry their version and real-time system as ToString text.
            if (broadcastRoute != null)
            {
                json["TwinCATVersion"] = broadcastRoute.TcVersion.ToString();
                json["RTSystem"] = broadcastRoute.RTSystem.ToString();
            }
            return json;
        }
    }

    public class RouteJsonConverter2 : JsonConverter<IRoute>
    {
        public override IRoute Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Deserialization is unsupported, so using this converter for reading throws.
            throw new NotSupportedException("Reading routes is not supported.");
        }

        public override void Write(Utf8JsonWriter writer, IRoute value, JsonSerializerOptions options)
        {
            value.ToJson().WriteTo(writer, options);
        }
        
        public override void WriteAsPropertyName(Utf8JsonWriter writer,
            [System.Diagnostics.CodeAnalysis.DisallowNull] IRoute value, JsonSerializerOptions options)
        {
            // Used when routes are dictionary keys: the route's Name becomes the property name, so
            // two routes with the same name produce duplicate keys.
            writer.WritePropertyName(value.Name);
        }
    }
}
