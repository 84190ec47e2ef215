namespace FssOved
{
	/// <summary>
	/// Namespace URIs of XML encryption and of the OKVED-confirmation service.
	/// </summary>
	public class Namespaces
	{
		public static string NsEnc = @"http://www.w3.org/2001/04/xmlenc#";
		public static string NsOkv = @"http://gtw.ws.fss.ru/openservice/okvedconfirm";
	}
}
