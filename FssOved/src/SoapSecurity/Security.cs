using System.Xml;

namespace FssOved.SoapSecurity
{
	/// <summary>
	/// Builds the wsse:Security header element: the SOAP actor attribute, the certificate token and
	/// the signature.
	/// </summary>
	public class Security
	{
		public string Actor;
		public BinarySecurityToken BinarySecurityToken;
		public XmlElement Signature;

		public XmlElement Create(XmlDocument xmlDocument)
		{
			var security = xmlDocument.CreateElement("wsse", "Security", Namespaces.Wsse);
			security.SetAttribute("actor", SoapEnvelope.Namespaces.Envelope, Actor);

			security.AppendChild(BinarySecurityToken.Create(xmlDocument));
			security.AppendChild(Signature);

			return security;
		}
	}
}
