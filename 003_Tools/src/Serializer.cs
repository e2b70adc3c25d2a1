using System.IO;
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
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
