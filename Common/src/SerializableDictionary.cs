/*
 * Lets XmlSerializer handle a dictionary through IXmlSerializable. Each entry becomes an item
 * element holding a key element and a value element, each serialized with a serializer built for
 * TKey or TValue. WriteXml writes only the entries, inside whatever element the caller has opened.
 * ReadXml consumes the enclosing element, end tag included.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// This class serializes and deserializes generic dictionary with XML
    /// </summary>
    /// <typeparam name="TKey">Key TypeDictionary</typeparam>
    /// <typeparam name="TValue">Value TypeDictionary</typeparam>
    public class SerializableDictionary<TKey, TValue>
    : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keyDeserializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueDeserializer = new XmlSerializer(typeof(TValue));

            // A self-closing element has no end tag, so emptiness must be noted before Read moves
            // past the start tag; otherwise the final ReadEndElement would find nothing to
            // consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
            {
                return;
            }

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keyDeserializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueDeserializer.Deserialize(reader);
                reader.ReadEndElement();

                // A key repeated in the XML makes Dictionary.Add throw.
                base.Add(key, value);

                reader.ReadEndElement();

                // Skips whitespace and comments between items, so the loop test sees either the
                // next item or the wrapper's end tag.
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
