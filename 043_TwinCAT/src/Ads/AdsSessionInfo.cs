/*
 * Describes an ADS session by port and target route, with value equality on the exact runtime
 * type, the port and the target net id; the owner plays no part in equality or hashing.
 */
using System;
using TwinCAT.Utilities;

namespace TwinCAT.Ads
{
    public class AdsSessionInfo : SessionInfo
    {
        public AdsSessionInfo(AmsPort port, ConfiguredRoute target, object owner)
            : base("ads", (int)port, target, owner)
        {
        }

        public AmsPort Port => (AmsPort)port;

        public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (GetType() != obj.GetType())
			{
				return false;
			}
			AdsSessionInfo other = (AdsSessionInfo)obj;
			if (port != other.port)
			{
				return false;
			}
			if (target.NetId != other.target.NetId)
			{
				return false;
			}
			return true;
		}

		public static bool operator ==(AdsSessionInfo o1, AdsSessionInfo o2)
		{
			// The null tests use object.Equals so that this operator does not call itself
			// recursively.
			if (object.Equals(o1, null))
			{
				if (object.Equals(o2, null))
				{
					return true;
				}
				return false;
			}
			return o1.Equals(o2);
		}

		public static bool operator !=(AdsSessionInfo o1, AdsSessionInfo o2)
		{
			return !(o1 == o2);
		}

		public override int GetHashCode()
		{
			int hash = 10;
			// Equal instances share port and net id, so they hash alike: hash = 91 * (910 +
			// netIdHash) + port, with int overflow wrapping in an unchecked context.
			hash = 91 * hash + target.NetId.GetHashCode();
			hash = 91 * hash + port;
			return hash;
		}
	}
}
