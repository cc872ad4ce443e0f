/*
 * XML helpers: XmlParser<T> turns a string into a T with one serializer per T, and CustomXmlWriter
 * builds a document element by element after the declaration it adds first.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Integrate.SharedFunctions
{
    public static class XmlParser<T>
    {
        /// <summary>
        /// A static field of a generic class exists once for each T, so every T gets its own
        /// serializer.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public static T ParseFromString(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Throws InvalidOperationException when the text does not match the XML shape of
                // T.
                return (T)Serializer.Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// Builds an XmlDocument that starts with the given declaration.
    /// </summary>
    public class CustomXmlWriter
    {
        public CustomXmlWriter(string version, string encoding, string standalone)
        {
            Document = new XmlDocument();
            Document.AppendChild(Document.CreateXmlDeclaration(version, encoding, standalone));
        }

        public XmlDocument Document { get; }

        /// <summary>
        /// A null innerText leaves the element without text.
        /// </summary>
        public XmlElement CreateAndAppendElement(string name, string innerText, XmlNode parent)
        {
            var element = Document.CreateElement(name);
            if (innerText != null)
            {
                element.InnerText = innerText;
            }

            // parent may be the Document itself for the root element, but XmlDocument rejects a
            // second root element.
            parent.AppendChild(element);
            return element;
        }

        public void AttachAttribute(string name, string value, XmlElement element)
        {
            element.SetAttribute(name, value);
        }
    }
}
