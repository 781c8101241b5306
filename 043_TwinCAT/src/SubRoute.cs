namespace TwinCAT
{
    using TwinCAT.Ads;

    /// <summary>
    /// A target behind a registered route (reached through that route's system as gateway).
    /// </summary>
    public class SubRoute : RouteTarget
    {
        public SubRoute(string name, AmsNetId netId, AmsNetId gateway)
            : base(name, netId, gateway)
        {
        }

        public override bool IsSubRoute => true;
    }
}
