/*
 * Serializes the authorities wrapper into a fresh XmlDocument and renames element prefixes so the
 * signature and mchd namespaces come out as urn and urn1. Signature.Sign takes the child nodes of
 * the returned root as ds:Object content.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace FssSEDO.Crypt
{
    [XmlRoot(ElementName = "object")]
    public class Object
    {
        [XmlElement(ElementName = "authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")] 
        public Authorities Authorities { get; set; }

        public XmlElement GetXml()
        {
            var doc = new XmlDocument();
            var navigator = doc.CreateNavigator();

            // The writer must be disposed before DocumentElement is read, because closing it
            // completes the appended content.
            using (var writer = navigator.AppendChild())
            {
                var serializer = new XmlSerializer(GetType());
                serializer.Serialize(writer, this);
            }

            SetPrefix(doc.DocumentElement, "urn", "urn:ru:fss:integration:types:signature:v01");
            SetPrefix(doc.DocumentElement, "urn1", "urn:ru:fss:integration:types:mchd:v01");

            return doc.DocumentElement;
        }

        /// <summary>
        /// Recurses over child nodes only, so attributes keep their prefixes, and the root object
        /// element, which has no namespace, stays unprefixed.
        /// </summary>
        private static void SetPrefix(XmlNode node, string prefix, string namespaceURI)
        {
            if (node.NamespaceURI == namespaceURI)
            {
                node.Prefix = prefix;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                SetPrefix(childNode, prefix, namespaceURI);
            }
        }
    }
}
