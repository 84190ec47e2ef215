/*
 * Tests drive the FssOved client interface against the in-process OKVED gateway. A static field
 * starts the gateway on a free loopback port, and each test creates a "Client" handle bound to
 * that endpoint. The helpers build a signed confirm request, send it and parse the answer.
 * getState and getResultById then reuse the transport id from that flow, and the gateway answers
 * from the requests it stored. Signature checks go through VerifySign, and the platform limits of
 * Encrypt and Decrypt are asserted through the error text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using CryptXml;
using Xunit;
using Interface = FssOved.CppInterface.Interface;

namespace Security.Tests
{
	public unsafe class FssOvedTests
	{
		/// <summary>
		/// The registration number shows up in the signed request in two places: the Body Id as
		/// REGNO_ followed by the number, and the end of the actor URI.
		/// </summary>
		private const string RegNum = "7701000001";

		private const string Xml = "<okv:OKVEDConfirmationRequest xmlns:okv=\"http://gtw.ws.fss.ru/openservice/okvedconfirm\"><okved>62.01</okved></okv:OKVEDConfirmationRequest>";

		/// <summary>
		/// A static initialiser runs once for this class, so every test here talks to the same
		/// gateway and its stored requests.
		/// </summary>
		private static readonly string Endpoint = StartGateway();

		/// <summary>
		/// Port 0 lets the operating system choose a free port. The probe is stopped before the
		/// gateway starts so that the gateway's HttpListener can bind that port.
		/// </summary>
		private static string StartGateway()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			OkvedGateway.Gateway.Start(endpoint);
			return endpoint;
		}

		/// <summary>
		/// InitClient has to succeed on the new handle before any call that reaches the gateway.
		/// </summary>
		private static int Create()
		{
			int handle;
			fixed (char* type = "Client")
				handle = Interface.CreateObject(type);
			fixed (char* endpoint = Endpoint)
				Assert.True(Interface.InitClient(handle, endpoint));
			return handle;
		}

		/// <summary>
		/// The handle's error text is the assertion message, so a failing call shows why it failed.
		/// </summary>
		private static string Call(int handle, Func<int, bool> call)
		{
			Assert.True(call(handle), Native.Error(Interface.GetError, handle));
			return Native.Result(Interface.GetResult, handle);
		}

		private static string ConfirmRequest(int handle)
		{
			// This produces the signed SOAP envelope for the sample request, signed with the
			// insurer certificate.
			return Call(handle, h => { fixed (char* xml = Xml, regNum = RegNum) return Interface.CreateOkvedConfirmRequest(h, xml, regNum, Native.Certificate("insurer").Handle); });
		}

		/// <summary>
		/// SendOkvedConfirmRequest then ParseOkvedConfirmResponse: the request sent to the gateway and its
		/// answer parsed; the transport id.
		/// </summary>
		private static string Confirm(int handle, out int status, out string date)
		{
			var request = ConfirmRequest(handle);
			var response = Call(handle, h => { fixed (char* xml = request) return Interface.SendOkvedConfirmRequest(h, xml); });
			// A GUID in its default text form is 36 characters long, so a capacity of 35 must fail
			// with the buffer message and 36 must succeed. The date buffer of 19 fits
			// "dd,MM,yyyy,HH,mm,ss" exactly: 2+1+2+1+4+1+2+1+2+1+2.
			var requestId = new char[36];
			var crDate = new char[19];
			fixed (char* xml = response, pRequestId = requestId, pCrDate = crDate)
			fixed (int* pStatus = &status)
			{
				Assert.False(Interface.ParseOkvedConfirmResponse(handle, xml, (IntPtr)pRequestId, 35, pStatus, (IntPtr)pCrDate, 19));
				Assert.Equal("Длина идентификатора запроса больше выделенного буфера", Native.Error(Interface.GetError, handle));
				Assert.True(Interface.ParseOkvedConfirmResponse(handle, xml, (IntPtr)pRequestId, 36, pStatus, (IntPtr)pCrDate, 19));
			}
			date = new string(crDate);
			Assert.Contains("<transportId>" + new string(requestId) + "</transportId>", response);
			// The gateway truncates crDate to whole seconds, so the parsed comma form, turned back
			// into the "s" format, has to match the response text exactly.
			Assert.Contains("<crDate>" + DateTime.ParseExact(date, "dd,MM,yyyy,HH,mm,ss", null).ToString("s") + "</crDate>", response);
			return new string(requestId);
		}

		[Fact]
		public void Handles()
		{
			// "SignatureXml" belongs to the other interface, so this one returns 0 for it.
			fixed (char* other = "SignatureXml")
				Assert.Equal(0, Interface.CreateObject(other));
			var handle = Create();
			// After deletion, InitClient fails on the old handle and GetError reports length 0.
			Interface.DeleteObject(handle);
			fixed (char* endpoint = Endpoint)
				Assert.False(Interface.InitClient(handle, endpoint));
			Assert.Equal(0, Interface.GetError(handle, IntPtr.Zero, 0));
		}

		[Fact]
		public void CreateOkvedConfirmRequestAndVerifySign()
		{
			var handle = Create();
			var request = ConfirmRequest(handle);
			Native.AssertCapacityKept(Interface.GetResult, handle);
			var document = Native.Load(request);
			var names = Native.Names(document);
			var actor = "http://okved.fss.ru/actor/insurer/" + RegNum;
			// The Body must carry the REGNO_ Id and hold the request element. Matching by local
			// name accepts any prefix on that element.
			Assert.NotNull(document.SelectSingleNode("/soap:Envelope/soap:Body[@Id='REGNO_" + RegNum + "']/*[local-name()='OKVEDConfirmationRequest']", names));
			var security = (XmlElement)document.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security", names);
			// The actor appears both as the SOAP actor attribute and as the BinarySecurityToken's
			// wsu:Id. The signature's single reference points at the Body Id.
			Assert.Equal(actor, security.GetAttribute("actor", "http://schemas.xmlsoap.org/soap/envelope/"));
			Assert.Equal(actor, security.SelectSingleNode("wsse:BinarySecurityToken/@wsu:Id", names).Value);
			Assert.Equal("#REGNO_" + RegNum, security.SelectSingleNode("ds:Signature/ds:SignedInfo/ds:Reference/@URI", names).Value);

			Native.TrustInsurer();
			fixed (char* xml = request)
				Assert.True(Interface.VerifySign(handle, xml, true));
			// Changing the OKVED code alters the signed Body, so verification fails with the
			// invalid-signature message.
			var tampered = request.Replace("62.01", "62.02");
			fixed (char* xml = tampered)
				Assert.False(Interface.VerifySign(handle, xml, false));
			Assert.Equal("Неверная цифровая подпись", Native.Error(Interface.GetError, handle));

			// With a zero certificate handle, the request comes back as the input text, with no
			// envelope and no signature.
			Assert.Equal(Xml, Call(handle, h => { fixed (char* xml = Xml, regNum = RegNum) return Interface.CreateOkvedConfirmRequest(h, xml, regNum, IntPtr.Zero); }));
			// An empty registration number is refused before anything is signed.
			fixed (char* xml = Xml, empty = "")
				Assert.False(Interface.CreateOkvedConfirmRequest(handle, xml, empty, Native.Certificate("insurer").Handle));
			Assert.Equal("Отсутствует регистрационный номер", Native.Error(Interface.GetError, handle));
		}

		[Fact]
		public void SendAndParseOkvedConfirm()
		{
			var handle = Create();
			// The gateway always answers confirmOkved with ACCEPTED, and the parsed date follows
			// the comma-separated pattern.
			var requestId = Confirm(handle, out var status, out var date);
			Assert.True(Guid.TryParse(requestId, out _));
			Assert.Equal((int)FssOved.RequestStatus.ACCEPTED, status);
			Assert.Matches(@"^\d\d,\d\d,\d{4},\d\d,\d\d,\d\d$", date);
		}

		[Fact]
		public void GetState()
		{
			var handle = Create();
			var requestId = Confirm(handle, out _, out _);
			var state = 0;
			// The gateway stored this transport id during confirmOkved, so getState finds it.
			fixed (char* id = requestId)
				Assert.True(Interface.GetState(handle, id, &state));
			Assert.Equal((int)FssOved.RequestStatus.ACCEPTED, state);

			// A fresh GUID was never stored, so the gateway answers with a SOAP Fault. The
			// client's error text carries both the fault and the gateway's message.
			fixed (char* id = Guid.NewGuid().ToString())
				Assert.False(Interface.GetState(handle, id, &state));
			Assert.Contains("Fault", Native.Error(Interface.GetError, handle));
			Assert.Contains("Unknown request id", Native.Error(Interface.GetError, handle));
		}

		[Fact]
		public void GetResultById()
		{
			var handle = Create();
			var requestId = Confirm(handle, out _, out _);
			var request = Call(handle, h => { fixed (char* id = requestId, regNum = RegNum) return Interface.CreateGetResultByIdRequest(h, id, regNum, Native.Certificate("insurer").Handle); });
			fixed (char* xml = request)
				Assert.True(Interface.VerifySign(handle, xml, false));
			var response = Call(handle, h => { fixed (char* xml = request) return Interface.SendGetResultByIdRequest(h, xml); });

			var parsedId = new char[36];
			var lastClaimStatus = 0;
			fixed (char* xml = response, pRequestId = parsedId)
				Assert.True(Interface.ParseGetResultByIdResponse(handle, xml, (IntPtr)pRequestId, 36, &lastClaimStatus));
			Assert.Equal(requestId, new string(parsedId));
			// The gateway stores every claim with status SEND, which the parser reports as
			// OkvedStatus.SEND.
			Assert.Equal((int)FssOved.OkvedStatus.SEND, lastClaimStatus);

			fixed (char* id = requestId, empty = "")
				Assert.False(Interface.CreateGetResultByIdRequest(handle, id, empty, Native.Certificate("insurer").Handle));
			Assert.Equal("Отсутствует регистрационный номер", Native.Error(Interface.GetError, handle));
		}

		[Fact]
		public void EncryptAndDecryptStopOnThisPlatform()
		{
			var handle = Create();
			// Encrypt through this interface fails on this platform, and the error text names
			// NotSupportedException.
			fixed (char* xml = Xml)
				Assert.False(Interface.Encrypt(handle, xml, Native.Certificate("insurer").Handle, Native.Certificate("fss").Handle));
			Assert.Contains("NotSupportedException", Native.Error(Interface.GetError, handle));

			var document = Native.Load(Xml);
			// FirstChild of the request root is the okved element. It is encrypted directly with
			// EncryptXml so that Decrypt gets a well-formed input and fails only on the key
			// algorithm.
			EncryptXml.Encrypt((XmlElement)document.DocumentElement.FirstChild, Native.Certificate("insurer"), Native.Certificate("fss"));
			fixed (char* xml = document.OuterXml)
				Assert.False(Interface.Decrypt(handle, xml, Native.Certificate("fss").Handle));
			Assert.Contains("Неизвестный алгоритм закрытого ключа.", Native.Error(Interface.GetError, handle));
		}
	}
}
