using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Tools
{
    /// <summary>
    /// Turns an object into its XML text (the power model file and the uploaded model).
    /// </summary>
    public class Serializer
    {
        public string SerializeToXmlString<T>(T value)
        {
            using (StringWriter writer = new Utf8StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>Declares the XML as UTF-8, the encoding its files and uploads are written in.</summary>
        class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}
