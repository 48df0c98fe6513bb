/*
 * Writes the dictionary as item elements inside the element that XmlSerializer has already opened
 * for it, and reads the same layout back. ReadXml expects each item to hold exactly the key and
 * value elements in the order WriteXml writes them.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace FENVALIN.Serialization
{
    /// <summary>
    /// A dictionary XmlSerializer can write and read: each entry is an item element holding a key
    /// and a value element, each written by XmlSerializer for its own type.
    /// </summary>
    public class SerializableDictionary<K, V> : Dictionary<K, V>, IXmlSerializable
    {
        private const string ITEM = "item";
        private const string KEY = "key";
        private const string VALUE = "value";

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(K));
            var valueSerializer = new XmlSerializer(typeof(V));

            // IsEmptyElement must be read before Read moves past the wrapper. An empty wrapper has
            // no end tag, so returning here skips the final ReadEndElement and leaves the
            // dictionary as it was.
            var isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
                return;

            reader.MoveToContent();
            // Loops until the wrapper's end tag; MoveToContent skips whitespace and comments
            // between items.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement(ITEM);

                reader.ReadStartElement(KEY);
                var key = (K)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement(VALUE);
                var value = (V)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // The indexer is used rather than Add, so a repeated key keeps the last value
                // instead of throwing.
                this[key] = value;

                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag, so the caller's reader is left just past this
            // element.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(K));
            var valueSerializer = new XmlSerializer(typeof(V));

            foreach (var kvp in this)
            {
                writer.WriteStartElement(ITEM);

                writer.WriteStartElement(KEY);
                keySerializer.Serialize(writer, kvp.Key);
                writer.WriteEndElement();

                writer.WriteStartElement(VALUE);
                valueSerializer.Serialize(writer, kvp.Value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
