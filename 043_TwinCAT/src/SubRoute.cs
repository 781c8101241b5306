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

        /// <summary>The registered route this target is reached through (set when it is added to that route's sub routes).</summary>
        public RouteTarget Gateway { get; internal set; }
    }
}
