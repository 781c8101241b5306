/*
 * A dictionary that XmlSerializer can read and write as a list of DictionaryItem elements, each
 * holding a Key and a Value element whose contents are serialized by a serializer built for the
 * key or value type. WriteXml and ReadXml use the same element names, so the output of one is the
 * input of the other.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace TwinCAT.Measurement.ProjectBase
{
    public class MeasurementDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // The empty flag must be read before Read() moves past the wrapper element, because an
            // empty wrapper has no items and no end element to consume.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("DictionaryItem");

                reader.ReadStartElement("Key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("Value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a duplicate key, so XML with a repeated key fails the read.
                this.Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            var nullNamespace = new XmlSerializerNamespaces();
            // The empty prefix mapping keeps the serializers from writing xsi and xsd namespace
            // declarations on each key and value.
            nullNamespace.Add("", "");

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("DictionaryItem");

                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key, nullNamespace);
                writer.WriteEndElement();

                writer.WriteStartElement("Value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value, nullNamespace);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
