using System;
using System.Collections.Generic;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Represents the sessions changed arguments.
	/// </summary>
	public class ConnectionsChangedEventArgs : EventArgs
	{

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionsChangedEventArgs"/> class.
        /// </summary>
        /// <param name="addresses">Returns a <see cref="IList{AmsAddress}"/>.</param>
        /// <param name="reason">Returns a <see cref="SessionsChangedReason"/> enumeration.</param>
		public ConnectionsChangedEventArgs(IList<AmsAddress> addresses, SessionsChangedReason reason)
		{
            // The list is stored as given, not copied, so later changes by the caller show through
            // Addresses.
            Addresses = addresses;
			// Reason tells handlers how to read Addresses; both fields are readonly and set only
			// here.
			Reason = reason;
		}

		/// <summary>
		/// Returns a <see cref="IList{AmsAddress}"/>.
		/// </summary>
		public readonly IList<AmsAddress> Addresses;

		/// <summary>
		/// Returns a <see cref="SessionsChangedReason"/> enumeration.
		/// </summary>
		public readonly SessionsChangedReason Reason;
	}
}
