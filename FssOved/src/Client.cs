/*
 * Sends SOAP XML documents by HTTP POST to the address held in UriEndpoint and returns the reply
 * as a parsed XmlDocument. SendRequest reads the reply body as XML before it checks the status. A
 * non-success reply therefore goes through ErrorChecking first: it throws with the whole reply
 * when a SOAP Fault is present, and otherwise throws with the status code.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml;
using FssOved.SoapSecurity;

namespace FssOved
{
	public class Client
	{
		public string UriEndpoint;

		/// <summary>
		/// One HttpClient per Client, reused for every request sent through this instance.
		/// </summary>
		private readonly HttpClient httpClient;

		public Client()
		{
			var handler = new HttpClientHandler()
			{
				UseProxy = true,
				UseDefaultCredentials = true,
			};
			httpClient = new HttpClient(handler);
		}

		/// <summary>
		/// Throws with the full reply XML as its message when a Fault element sits under
		/// Envelope/Body, and returns without effect otherwise.
		/// </summary>
		public static void ErrorChecking(XmlDocument xmlDocument)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);

			nsmgr.AddNamespace("SOAP-ENV", SoapEnvelope.Namespaces.Envelope);
			nsmgr.AddNamespace("wsse", FssOved.SoapSecurity.Namespaces.Wsse);

			if (xmlDocument.SelectSingleNode("//SOAP-ENV:Envelope/SOAP-ENV:Body/SOAP-ENV:Fault", nsmgr) != null)
			{
				throw new Exception(xmlDocument.InnerXml);
			}
		}

		public XmlDocument SendRequest(XmlDocument xmlDocument, string soapAction)
		{
			using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, this.UriEndpoint))
			{
				requestMessage.Headers.Add("SOAPAction", soapAction);

				using (HttpContent httpContent = requestMessage.Content = new StringContent(xmlDocument.OuterXml, Encoding.UTF8, "text/xml"))
				{
					using (HttpResponseMessage responseMessage = httpClient.SendAsync(requestMessage).Result)
					{				
						XmlDocument response = new XmlDocument() ;
						using (Stream stream = responseMessage.Content.ReadAsStreamAsync().Result)
						{
							// Load throws if the body is not XML, even on an error status, before
							// the status check below runs.
							response.Load(stream);
						}

						if (!responseMessage.IsSuccessStatusCode)
						{
							ErrorChecking(response);

							throw new Exception(responseMessage.StatusCode.ToString());
						}

						return response;
					}
				}
			}
		}
	}
}
