/*
 * Wraps an OKVEDConfirmationRequest element in a signed SOAP envelope. With a certificate, Create
 * moves the element into a Body whose Id is "REGNO_" plus the registration number and rebuilds the
 * document around the envelope. It signs by that Id and appends a Security header holding the
 * actor, the certificate token and the signature. Without a certificate the document is returned
 * untouched.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using FssOved.SoapSecurity;

namespace FssOved
{
	public class OKVEDConfirmationRequest
	{
		public static XmlDocument Create(XmlDocument xmlDocument, string regNum, X509Certificate2 certificateMy)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("NsOkv", Namespaces.NsOkv);

			if(certificateMy != null)
			{
				var okvedConfRequest = xmlDocument.SelectSingleNode("//NsOkv:OKVEDConfirmationRequest", nsmgr) as XmlElement;
				if (okvedConfRequest == null)
				{
					throw new Exception("Отсутствует элемент 'OKVEDConfirmationRequest'");
				}

				SoapEnvelope.Envelope envelope = new SoapEnvelope.Envelope();

				// The actor URI ends with regNum and serves both as the Security actor and as the
				// token Id.
				var actor = "http://okved.fss.ru/actor/insurer/" + regNum;

				envelope.EnvelopeHeader = new SoapEnvelope.EnvelopeHeader();
				var bodyId = "REGNO_" + regNum;
				var body = new SoapEnvelope.EnvelopBody()
				{
					Id = bodyId,
					XmlElement = okvedConfRequest,
				};

				envelope.ElementBody = body;

				// The request element, still held by body, is detached here and attached again
				// inside the new Body.
				xmlDocument.RemoveAll();
				xmlDocument.AppendChild(envelope.Create(xmlDocument));

				var signature = Signature.Sign(xmlDocument.DocumentElement, certificateMy, bodyId);

				var security = new Security()
				{
					Actor = actor,
					BinarySecurityToken = new BinarySecurityToken()
					{
						Certificate = certificateMy,
						Id = actor,
					},
					Signature = signature,
				};

				nsmgr.AddNamespace("soap", SoapEnvelope.Namespaces.Envelope);
				// This is the empty Header built by EnvelopeHeader; Security is added only after
				// signing.
				var header = xmlDocument.SelectSingleNode("//soap:Header", nsmgr);

				header.AppendChild(security.Create(xmlDocument));
			}
			return xmlDocument;
		}
	}
}
