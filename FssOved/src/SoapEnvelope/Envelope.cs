/*
 * Builds a soapenv:Envelope with the header before the body; EnvelopeHeader and ElementBody must
 * both be set before Create is called.
 */
using System.Xml;

namespace FssOved.SoapEnvelope
{
    public class Envelope
    {
        public EnvelopeHeader EnvelopeHeader;
        public EnvelopBody ElementBody;

        public XmlElement Create(XmlDocument xmlDocument)
        {
			var envelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.Envelope);

			envelope.AppendChild(this.EnvelopeHeader.Create(xmlDocument));
			envelope.AppendChild(ElementBody.Create(xmlDocument));

			return envelope;
        }
    }
}
