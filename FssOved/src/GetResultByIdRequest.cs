/*
 * Builds the getResultById SOAP request, which names an earlier request by its Guid, and signs it
 * with the insurer's GOST certificate. The body element is wrapped in an envelope whose Body gets
 * an Id, and the envelope is added to the document before signing so the reference to that Id can
 * find the Body. The Security header is attached last. For regNum 1234, the Body Id is REGNO_1234
 * and the actor URI, also used as the token's Id, ends in /1234.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using FssOved.SoapSecurity;

namespace FssOved
{
	public class GetResultByIdRequest
	{
		/// <summary>
		/// The getResultById envelope, signed as OKVEDConfirmationRequest signs: the Body Id is
		/// REGNO_ plus regNum, and the Security header carries the token and the signature.
		/// </summary>
		public static XmlDocument Create(Guid requestId, string regNum, X509Certificate2 certificateMy)
		{
			var xmlDocument = new XmlDocument();

			var getResultById = xmlDocument.CreateElement("okv", "getResultById", Namespaces.NsOkv);
			var requestIdElement = xmlDocument.CreateElement("requestId");
			requestIdElement.InnerText = requestId.ToString();
			getResultById.AppendChild(requestIdElement);

			var actor = "http://okved.fss.ru/actor/insurer/" + regNum;
			var bodyId = "REGNO_" + regNum;

			var envelope = new SoapEnvelope.Envelope()
			{
				EnvelopeHeader = new SoapEnvelope.EnvelopeHeader(),
				ElementBody = new SoapEnvelope.EnvelopBody()
				{
					Id = bodyId,
					XmlElement = getResultById,
				},
			};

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

			// Adding the header after signing keeps the signature valid, because its one reference
			// covers only the Body.
			xmlDocument.DocumentElement.FirstChild.AppendChild(security.Create(xmlDocument));
			return xmlDocument;
		}
	}
}
