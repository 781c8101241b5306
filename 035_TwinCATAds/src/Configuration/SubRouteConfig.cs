/*
 * Pairs a sub-route name with its AMS NetId, both fixed once RouteConfig's XML constructor creates
 * the object.
 */
namespace TwinCAT.Ads.Configuration
{
    public class SubRouteConfig
    {
        private string _name;
        private AmsNetId _netId;
        internal SubRouteConfig(string name, AmsNetId netId)
        {
            _name = name;
            _netId = netId;
        }
        public string Name { get { return _name; } }
        public AmsNetId NetId { get { return _netId; } }
    }
}
