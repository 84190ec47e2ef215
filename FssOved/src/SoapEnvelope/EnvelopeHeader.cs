/*
 * Creates an empty soapenv:Header element in the given document.
 */
using System.Xml;

namespace FssOved.SoapEnvelope
{
	public class EnvelopeHeader
	{
		public XmlElement Create(XmlDocument xmlDocument)
		{
			return xmlDocument.CreateElement("soapenv", "Header", Namespaces.Envelope);
		}
	}
}
