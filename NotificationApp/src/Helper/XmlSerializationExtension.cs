using System.IO;
using System.Xml.Serialization;

namespace NotificationApp.Helper
{
    /// <summary>
    /// XmlSerializer conversions of the pipe messages.
    /// </summary>
    public static class XmlSerializationExtension
    {
        /// <summary>
        /// Reads a T from its XML.
        /// </summary>
        public static T ParseXmlToObject<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Writes obj as XML.
        /// </summary>
        public static string SerializeObjectToXml<T>(this T obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}
