using System;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.Ads;

namespace TwinCAT
{
	/// <summary>
	/// Create an addressable target that can have sub routes and their addresses
	/// </summary>
	public class RemoteRoute : RouteTarget
	{
		/// <summary>
		/// Create a new Remote Route call.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="netId">The net id.</param>
		/// <param name="context">The context.</param>
		public RemoteRoute( String name, AmsNetId netId, AmsNetId context )
			: base( name, netId, context )
		{
		}
	}
}
