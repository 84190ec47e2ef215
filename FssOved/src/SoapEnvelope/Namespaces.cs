/*
 * Holds the SOAP 1.1 envelope namespace URI for soapenv elements.
 */
namespace FssOved.SoapEnvelope
{
	internal class Namespaces
	{
		public static string Envelope = @"http://schemas.xmlsoap.org/soap/envelope/";
	}
}
