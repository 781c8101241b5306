namespace TwinCAT.SystemService
{
	/// <summary>
	/// <para>
	/// Provides the ability to scan for net ids and ip addresses on the local network, as well as
	/// the ability to set an ip address using the route.
	/// </para>
	/// <para>
	/// The site for communications to remote systems is provided in this area.
	/// </para>
	/// </summary>
	internal class NamespaceDoc
	{
	}
}
