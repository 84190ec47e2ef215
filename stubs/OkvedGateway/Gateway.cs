// Stand-in for the FSS OKVED gateway: a SOAP 1.1 service on the loopback URL given as its argument.
// It dispatches on SOAPAction, keeps the requests it received in memory, and computes every answer
// from the request and that stored state. Anything it cannot answer gets a SOAP Fault with HTTP 500.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace OkvedGateway
{
	public class Gateway
	{
		private const string NsEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
		private const string NsOkv = "http://gtw.ws.fss.ru/openservice/okvedconfirm";
		private const string Action = "http://gtw.ws.fss.ru/openservice/okvedconfirm/";

		private sealed class Received
		{
			public DateTime Date;
			public string RequestStatus;
			public string ClaimStatus;
		}

		private readonly ConcurrentDictionary<Guid, Received> received = new ConcurrentDictionary<Guid, Received>();
		private readonly HttpListener listener = new HttpListener();

		public static void Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: OkvedGateway http://127.0.0.1:PORT/");
				Environment.Exit(2);
			}
			Start(args[0]);
			Console.WriteLine("OKVED gateway listening on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static Gateway Start(string prefix)
		{
			var gateway = new Gateway();
			gateway.listener.Prefixes.Add(prefix);
			gateway.listener.Start();
			Task.Run(gateway.Serve);
			return gateway;
		}

		private async Task Serve()
		{
			while (listener.IsListening)
			{
				var context = await listener.GetContextAsync();
				var status = 200;
				XmlDocument answer;
				try
				{
					var request = new XmlDocument();
					request.Load(context.Request.InputStream);
					answer = Dispatch((context.Request.Headers["SOAPAction"] ?? "").Trim('"'), request);
				}
				catch (Exception e)
				{
					status = 500;
					answer = Envelope(out var body);
					var fault = Add(body, NsEnvelope, "soapenv:Fault");
					Add(fault, "", "faultcode", "soapenv:Client");
					Add(fault, "", "faultstring", e.Message);
				}
				var bytes = Encoding.UTF8.GetBytes(answer.OuterXml);
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private XmlDocument Dispatch(string soapAction, XmlDocument request)
		{
			var answer = Envelope(out var body);
			switch (soapAction)
			{
				case Action + "confirmOkved":
				{
					Find(request, "OKVEDConfirmationRequest");
					var transportId = Guid.NewGuid();
					var now = DateTime.Now;
					var stored = received[transportId] = new Received
					{
						Date = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)),
						RequestStatus = "ACCEPTED",
						ClaimStatus = "SEND",
					};
					var response = Add(body, NsOkv, "okv:OKVEDConfirmationResponse");
					Add(response, "", "transportId", transportId.ToString());
					Add(response, "", "requestStatus", stored.RequestStatus);
					Add(response, "", "crDate", stored.Date.ToString("s"));
					return answer;
				}
				case Action + "getState":
				{
					var requestId = RequestId(request, "getState", out var stored);
					var response = Add(body, NsOkv, "okv:getStateResponse");
					Add(response, "", "requestId", requestId);
					Add(response, "", "requestStatus", stored.RequestStatus);
					Add(response, "", "crDate", stored.Date.ToString("s"));
					return answer;
				}
				case Action + "getResultById":
				{
					var requestId = RequestId(request, "getResultById", out var stored);
					var response = Add(body, NsOkv, "okv:getResultByIdResponse");
					Add(response, "", "requestId", requestId);
					var claim = Add(Add(response, "", "processingResult"), "", "claimStatusInfo");
					Add(claim, "", "status", stored.ClaimStatus);
					Add(claim, "", "createDate", stored.Date.ToString("s"));
					return answer;
				}
				default:
					throw new Exception("Unknown SOAPAction '" + soapAction + "'");
			}
		}

		private static XmlElement Find(XmlDocument request, string name)
		{
			var names = new XmlNamespaceManager(request.NameTable);
			names.AddNamespace("okv", NsOkv);
			return request.SelectSingleNode("//okv:" + name, names) as XmlElement
				?? throw new Exception("The request has no element '" + name + "'");
		}

		private string RequestId(XmlDocument request, string name, out Received stored)
		{
			var requestId = Find(request, name).SelectSingleNode("requestId")?.InnerText
				?? throw new Exception("The request has no element 'requestId'");
			if (!Guid.TryParse(requestId, out var id) || !received.TryGetValue(id, out stored))
				throw new Exception("Unknown request id '" + requestId + "'");
			return requestId;
		}

		private static XmlDocument Envelope(out XmlElement body)
		{
			var document = new XmlDocument();
			var envelope = Add(document, NsEnvelope, "soapenv:Envelope");
			body = Add(envelope, NsEnvelope, "soapenv:Body");
			return document;
		}

		private static XmlElement Add(XmlNode parent, string ns, string name, string text = null)
		{
			var element = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement(name, ns);
			if (text != null)
				element.InnerText = text;
			parent.AppendChild(element);
			return element;
		}
	}
}
