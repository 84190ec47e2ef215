/*
 * Namespace URIs shared by envelope building, signing and verification. The XPath queries bind
 * their own prefixes to these URIs, so matching goes by URI, not by the prefix a sender chose.
 */
namespace FssSEDO.Crypt
{
    public class Namespaces
    {
        public static string NsEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        public static string NsdDs = "http://www.w3.org/2000/09/xmldsig#";
        public static string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public static string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public static string NsEnc = "http://www.w3.org/2001/04/xmlenc#";
        public static string SedoV1 = "http://www.fss.ru/integration/types/sedo/v01";

    }
}
