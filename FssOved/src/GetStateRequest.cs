using System;
using System.Xml;

namespace FssOved
{
	/// <summary>
	/// The SOAP envelope of the getState call, with the request id in an unprefixed child.
	/// </summary>
	public class GetStateRequest
	{
		public static XmlDocument Create(Guid requestId)
		{
			var xmlDocument = new XmlDocument();

			var getState = xmlDocument.CreateElement("okv", "getState", Namespaces.NsOkv);
			var requestIdElement = xmlDocument.CreateElement("requestId");
			requestIdElement.InnerText = requestId.ToString();
			getState.AppendChild(requestIdElement);

			var envelope = new SoapEnvelope.Envelope()
			{
				EnvelopeHeader = new SoapEnvelope.EnvelopeHeader(),
				ElementBody = new SoapEnvelope.EnvelopBody()
				{
					XmlElement = getState,
				},
			};

			xmlDocument.AppendChild(envelope.Create(xmlDocument));
			return xmlDocument;
		}
	}
}
