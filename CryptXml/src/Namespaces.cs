/*
 * Holds the XML digital signature namespace URI, which VerifySign maps to the "ds" prefix to find
 * the Signature and X509Certificate nodes.
 */
namespace CryptXml
{
	public class Namespaces
	{
		public static string XmlDSig = "http://www.w3.org/2000/09/xmldsig#";
	}
}
