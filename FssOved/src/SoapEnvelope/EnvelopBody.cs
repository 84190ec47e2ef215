/*
 * Builds a soapenv:Body around one element and moves it there; the Id attribute is added only when
 * Id is set.
 */
using System.Xml;

namespace FssOved.SoapEnvelope
{
	public class EnvelopBody
	{
		public XmlElement XmlElement;
		public string Id;

		public XmlElement Create(XmlDocument xmlDocument)
		{
			var envelopBody = xmlDocument.CreateElement("soapenv", "Body", Namespaces.Envelope);

			if (Id != null)
			{
				envelopBody.SetAttribute("Id", Id);
			}

			envelopBody.AppendChild(XmlElement);

			return envelopBody;
		}
	}
}
