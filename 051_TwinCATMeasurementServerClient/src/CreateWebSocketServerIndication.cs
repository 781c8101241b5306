/*
 * Holds one WebSocketServer as the body of a kernel-object indication, serialized under
 * CreateWebSocketServerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
	[XmlType("CreateWebSocketServerInd")]
	[JsonObject("CreateWebSocketServerInd")]
	public class CreateWebSocketServerIndication : KernelObjectIndicationPayload
	{
		[PropertyOrder(11)]
		public WebSocketServer WebSocketServer
		{
			get;
			set;
		}

		/// <summary>
		/// Defaults to a new WebSocketServer rather than null.
		/// </summary>
		public CreateWebSocketServerIndication()
		{
			this.WebSocketServer = new WebSocketServer();
		}
		/// <summary>
		/// Stores the caller's server object by reference.
		/// </summary>
		public CreateWebSocketServerIndication(WebSocketServer webSocketServer)
		{
			this.WebSocketServer = webSocketServer;
		}
	}
}
