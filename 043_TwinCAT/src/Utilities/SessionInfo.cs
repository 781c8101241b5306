using System;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Class SessionInfo.
    /// </summary>
    public class SessionInfo
    {
        protected ConfiguredRoute target;
        protected string protocol;
        protected int port;
        protected object owner;

        /// <summary>
        /// Initializes an instance of the <see cref="SessionInfo" /> class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="port">The port.</param>
        /// <param name="target">The target.</param>
        /// <param name="owner">The client.</param>
        protected SessionInfo(string protocol, int port, ConfiguredRoute target, object owner)
        {
            this.protocol = protocol;
            this.port = port;
            this.target = target;
            this.owner = owner;
        }


        /// <summary>
        /// Gets the configured route.
        /// </summary>
        public ConfiguredRoute Target
        {
            get
            {
                return this.target;
            }
        }


        public string Protocol
        {
            get
            {
                return this.protocol;
            }
        }


        public int Port
        {
            get
            {
                return this.port;
            }
        }


        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>The client.</value>
        public object Owner
        {
            get
            {
                return this.owner;
            }
        }


        #region Overrides

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns><see langword="true" /> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <see langword="false" />.</returns>
        public override bool Equals(object obj)
        {
            // Equality covers port, target and protocol only. The owner is ignored, so sessions
            // from different owners compare equal.
            if (obj == null)
            {
                return false;
            }
            if (this.GetType() != obj.GetType())
            {
                return false;
            }
            SessionInfo info = (SessionInfo)obj;
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            if (this.port != info.port)
            {
                return false;
            }

            // This uses ConfiguredRoute's own != operator, so the result depends on that type's
            // definition of equality.
            if(this.target !=  info.target)
            {
                return false;
            }

            // Protocol is compared ignoring case, to match the OrdinalIgnoreCase hash below.
            if (comparer.Compare(this.protocol, info.protocol) != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="o1">The o1.</param>
        /// <param name="o2">The o2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(SessionInfo o1, SessionInfo o2)
        {
            if (Object.Equals(o1, null))
            {
                if (Object.Equals(o2, null))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return (o1.Equals(o2));
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="o1">The o1.</param>
        /// <param name="o2">The o2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(SessionInfo o1, SessionInfo o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="object.GetHashCode">Object.GetHashCode</see> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="object">Object</see>.</returns>
        public override int GetHashCode()
        {
            int hash = 10;
            // Throws NullReferenceException when target is null, even though Equals accepts a null
            // target.
            hash = 91 * hash + this.target.GetHashCode();
            // Throws ArgumentNullException when protocol is null, because the comparer's
            // GetHashCode rejects null.
            hash = 91 * hash + StringComparer.OrdinalIgnoreCase.GetHashCode(this.protocol);
            hash = 91 * hash + this.port;
            return (hash);
        }

        #endregion Overrides

    }

}
