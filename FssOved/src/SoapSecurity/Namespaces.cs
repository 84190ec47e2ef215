/*
 * Holds the WS-Security extension and utility namespace URIs; ErrorChecking registers Wsse under
 * the wsse prefix.
 */
namespace FssOved.SoapSecurity
{
	internal class Namespaces
	{
		public static string Wsse = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		public static string Wsu = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
	}
}
