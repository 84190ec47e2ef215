/*
 * Writes a certificate as a wsse:BinarySecurityToken element, with type attributes and an Id in
 * the wsu namespace. The text is the public certificate in base64, since X509ContentType.Cert
 * exports no private key. Certificate must be set before Create is called.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace FssOved.SoapSecurity
{
	/// <summary>
	/// Builds the base64 X509v3 certificate token with its wsu:Id.
	/// </summary>
	public class BinarySecurityToken
	{
		public X509Certificate2 Certificate;
		public string Id;

		public XmlElement Create(XmlDocument xmlDocument)
		{
			var binarySecurityToken = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.Wsse);
			binarySecurityToken.SetAttribute("EncodingType", @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
			binarySecurityToken.SetAttribute("ValueType", @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
			binarySecurityToken.SetAttribute("Id", Namespaces.Wsu, Id);
			binarySecurityToken.InnerText = Convert.ToBase64String(Certificate.Export(X509ContentType.Cert));

			return binarySecurityToken;
		}
	}
}
