namespace TwinCAT
{
    using System;
    using System.Globalization;
    using TwinCAT.Ads;

    /// <summary>
    /// A route target: a system reached by its AmsNetId, named by the route, seen from the
    /// <see cref="Context"/> system. Base of the configured, registered and gateway routes.
    /// </summary>
    public class RouteTarget : IRoute, IFormattable
    {
        protected string name = string.Empty;
        protected AmsNetId netId;
        protected AmsNetId context;

        public RouteTarget(string name, AmsNetId netId, AmsNetId context)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.netId = netId ?? throw new ArgumentNullException(nameof(netId));
            this.context = context ?? AmsNetId.Local;
        }

        protected RouteTarget(RouteTarget copy)
        {
            if (copy == null) throw new ArgumentNullException(nameof(copy));
            this.name = copy.name;
            this.netId = copy.netId;
            this.context = copy.context;
        }

        /// <summary>Empty target of the given context, filled afterwards (e.g. from XML).</summary>
        protected RouteTarget(AmsNetId context)
        {
            this.context = context ?? AmsNetId.Local;
        }

        /// <summary>The route the local system has to itself.</summary>
        public static RouteTarget Local => RegisteredRoute.Local;

        public string Name => name;

        public AmsNetId NetId => netId;

        public AmsNetId Context => context;

        /// <summary>The target is the context system itself.</summary>
        public bool IsLocal => netId != null && (netId.IsLocal || netId.Equals(context));

        public bool IsLoopback => netId != null && netId.IsLoopback;

        public virtual bool IsSubRoute => false;

        /// <summary>
        /// Same NetId; <paramref name="full"/> also compares the names (ignoring case).
        /// </summary>
        public virtual bool Equals(bool full, RouteTarget? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (!Equals(netId, other.netId)) return false;
            return !full || StringComparer.OrdinalIgnoreCase.Equals(name, other.name);
        }

        public override bool Equals(object? obj) => obj is RouteTarget other && Equals(true, other);

        public virtual int GetHashCode(bool full) => netId?.GetHashCode() ?? 0;

        public override int GetHashCode() => GetHashCode(true);

        public override string ToString() => ToString("g", null);

        /// <summary>
        /// "n": name, "i": NetId, "g" (or none): name with NetId.
        /// </summary>
        public virtual string ToString(string? format, IFormatProvider? formatProvider)
        {
            switch (format)
            {
                case "n": return name;
                case "i": return netId?.ToString() ?? string.Empty;
                default: return string.Format(formatProvider ?? CultureInfo.CurrentCulture, "{0} ({1})", name, netId);
            }
        }
    }
}
