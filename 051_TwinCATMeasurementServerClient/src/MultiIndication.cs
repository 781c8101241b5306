/*
 * A generic container holds a list of Item wrappers, each carrying one T created with new T().
 * Items starts empty, and XML writes each entry as an Item element.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    public class MultiIndication<T> : IPayloadContent where T : IPayloadContent, new()
	{

		[JsonObject("Item")]
		public sealed class Item : IPayloadContent
		{
			[PropertyOrder(1)]
			public T Content { get; set; } = new T();
			public Item()
			{
			}

		}

		[PropertyOrder(1)]
		[XmlArrayItem("Item")]
		public virtual PayloadCollection<MultiIndication<T>.Item> Items { get; set; } = new PayloadCollection<Item>();

		public MultiIndication()
		{ 
		}
	}
}
