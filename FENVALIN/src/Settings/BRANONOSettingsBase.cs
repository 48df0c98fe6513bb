/*
 * Gives every settings class the same storage format: the object is XML-serialized by its runtime
 * type and the text is compressed with AQSerializationInterface. Reading works the other way,
 * deserializing a new instance and loading it into this one through the subclass's Clone.
 */
using FENVALIN.Serialization;

using System.Xml.Serialization;

using System.Linq;
using System.IO;

namespace FENVALIN.Settings
{
    public abstract class BRANONOSettingsBase : DBExportableBase
    {
        public BRANONOSettingsBase(string dbKey)
            : base(dbKey) { }

        protected override bool FromBytes(byte[] bytes)
        {
            bool success = false;

            if (bytes is not null && bytes.Any())
            {
                string uncompressed = AQSerializationInterface.Instance.DeserializeBytes(bytes);

                if (string.IsNullOrWhiteSpace(uncompressed) == false)
                {
                    XmlSerializer serializer = new XmlSerializer(GetType());

                    // If the XML does not produce a BRANONOSettingsBase, the cast gives null and
                    // the subclass Clone decides the result.
                    BRANONOSettingsBase copy = serializer.Deserialize(new StringReader(uncompressed)) as BRANONOSettingsBase;

                    // Success depends on Clone, so a subclass that rejects the deserialized type
                    // reports failure.
                    success = Clone(copy);
                }
            }

            return success;
        }

        protected override byte[] GetBytes()
        {
            string uncompressed = string.Empty;

            using (var stringWriter = new StringWriter())
            {
                // The runtime type is used so that the subclass's own properties are written.
                var serializer = new XmlSerializer(this.GetType());

                // convert to xml string blob
                serializer.Serialize(stringWriter, this);

                uncompressed = stringWriter.ToString();
            }

            // compress the string to bytes and return
            return AQSerializationInterface.Instance.CompressStringToBytes(uncompressed);
        }
    }
}
