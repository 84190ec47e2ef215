/*
 * Exposes the library to native callers through static methods that work on integer handles.
 * CreateObject makes a ClientEx, stores it in a shared list and returns its hash code as the
 * handle. Every other call finds the object by that handle and does its work in a try block. It
 * stores text output in ResultXml and the failure text in Error, returning false instead of
 * letting exceptions escape. Callers read both back with GetResult and GetError. The encrypt,
 * decrypt, create, send and parse calls clear earlier outputs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace FssOved
{
	/// <summary>
	/// A Client plus per-handle output slots that the interface methods fill and the native caller
	/// reads back.
	/// </summary>
	internal class ClientEx : Client
	{
		public string Error = "";
		public string ResultXml = "";

		public string RequestId = "";

		public int RequestStatus;

		public string CrDate = "";

		public int LastClaimStatus;

		/// <summary>
		/// Resets every output to empty or zero, so a call that fails partway leaves no value from
		/// an earlier call.
		/// </summary>
		public void Clear()
		{
			this.Error = "";
			this.ResultXml = "";
			this.RequestId = "";
			this.RequestStatus = 0;
			this.CrDate = "";
			this.LastClaimStatus = 0;
		}
	}

	public class CppInterface
	{
		public class Interface
		{
			/// <summary>
			/// Shared across calls; every access below happens under a lock on the list itself.
			/// </summary>
			static readonly List<ClientEx> clients = new List<ClientEx>();

			/// <summary>
			/// Scans the whole list and returns the client whose GetHashCode equals handle, or null
			/// when none does. With no break, the last match in the list wins.
			/// </summary>
			public static object HandleToObject(int handle)
			{
				object obj = null;
				try
				{
					lock (clients)
					{
						foreach (ClientEx client in clients)
						{
							if (client.GetHashCode() == handle)
							{
								obj = client;
							}
						}
					}
				}
				catch (Exception) { }

				return obj;
			}

			/// <summary>
			/// pTypeObj is read as a null-terminated UTF-16 string. Only "Client" creates an
			/// object, so a return of 0 means nothing was created.
			/// </summary>
			unsafe public static int CreateObject(char* pTypeObj)
			{
				int result = 0;

				try
				{
					if (new string(pTypeObj) == "Client")
					{
						var obj = new ClientEx();
						if (obj != null)
						{
							lock (clients) clients.Add(obj);
							// The handle is the hash code, which is the same value HandleToObject
							// compares against.
							result = obj.GetHashCode();
						}
					}
				}
				catch (Exception) { }

				return result;
			}

			/// <summary>
			/// An unknown handle is ignored without any error being recorded.
			/// </summary>
			public static void DeleteObject(int handle)
			{
				var obj = HandleToObject(handle);
				if (obj != null)
				{
					try
					{
						if (obj.GetType() == typeof(ClientEx))
						{
							lock (clients) clients.Remove(obj as ClientEx);
						}
					}
					catch (Exception) { }
				}
			}

			/// <summary>
			/// Returns the full length of Error in chars and copies at most bufferSize chars, with
			/// no terminating null. A null buffer only queries the length. For example, a 40-char
			/// error with bufferSize 16 copies 16 chars and returns 40.
			/// </summary>
			public static int GetError(int handle, IntPtr buffer, int bufferSize)
			{
				int res = 0;
				var obj = HandleToObject(handle);
				if (obj != null)
				{
					try
					{
						if (obj.GetType() == typeof(ClientEx))
						{

							var o = obj as ClientEx;

							res = o.Error.Length;
							if (buffer != IntPtr.Zero && bufferSize > 0)
							{
								Marshal.Copy(o.Error.ToCharArray(), 0, buffer, Math.Min(o.Error.Length, bufferSize));
							}
						}
					}
					catch (Exception) { }
				}

				return res;
			}

			/// <summary>
			/// Sets the address that SendRequest posts to; the two Send calls and GetState depend
			/// on it.
			/// </summary>
			unsafe public static bool InitClient(int handle, char* uriEndpoint)
			{
				bool result = false;
				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.UriEndpoint = new string(uriEndpoint);
					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }

				return result;
			}

			/// <summary>
			/// bufferSize is in-out: on entry the buffer's capacity in chars, on exit the full result
			/// length, so the caller sizes the buffer from a first call with a null buffer.
			/// </summary>
			unsafe public static bool GetResult(int handle, IntPtr buffer, int* bufferSize)
			{
				bool result = false;
				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					// A null size pointer fails the call and sets Error.
					if (bufferSize == null)
					{
						throw new Exception("Неверный указатель 'bufferSize'");
					}

					// Example: a capacity of 100 and a 250-char result copies 100 chars and
					// reports 250; no terminator is written.
					var bufferCapacity = *bufferSize;
					*bufferSize = obj.ResultXml.Length;
					if (buffer != IntPtr.Zero && *bufferSize > 0)
					{
						Marshal.Copy(obj.ResultXml.ToCharArray(), 0, buffer, Math.Min(bufferCapacity, *bufferSize));
					}

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Parses the XML text, encrypts its root for the certFss certificate with certMy as
			/// sender, wraps the EncryptedData in a SOAP Envelope with an empty Header, and stores
			/// the envelope text. On failure, Error gets the full exception text, not only the
			/// message.
			/// </summary>
			unsafe public static bool Encrypt(int handle, char* xmlFile, IntPtr certMyContext, IntPtr certFssContext)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument() ;
					xmlDocument.LoadXml(new string(xmlFile));

					// Both certificates are built from native certificate context handles supplied
					// by the caller.
					var certFss = new X509Certificate2(certFssContext);
					if(certFss == null)
					{
						new Exception("Неверный указатель на объект сертификата");
					}
					var certMy = new X509Certificate2(certMyContext);
					if(certMy == null)
					{
						new Exception("Неверный указатель на объект сертификата");
					}

					Encryption.Encrypt(xmlDocument, certMy, certFss);

					SoapEnvelope.Envelope envelope = new SoapEnvelope.Envelope()
					{
						EnvelopeHeader = new SoapEnvelope.EnvelopeHeader(),
						ElementBody = new SoapEnvelope.EnvelopBody()
						{
							XmlElement = xmlDocument.DocumentElement,
						},
					};
					
					// The envelope already holds the EncryptedData root, taken before RemoveAll
					// empties the document, and becomes the new root.
					xmlDocument.RemoveAll() ;
					xmlDocument.AppendChild(envelope.Create(xmlDocument));

					obj.ResultXml = xmlDocument.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.ToString(); }
				return result;
			}

			/// <summary>
			/// Decrypts every EncryptedData element in the given XML with the caller's private key
			/// and stores the whole document text.
			/// </summary>
			unsafe public static bool Decrypt(int handle, char* xmlFile, IntPtr certMyContext)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					var certMy = new X509Certificate2(certMyContext);
					if(certMy == null)
					{
						new Exception("Неверный указатель на объект сертификата");				
					}

					Encryption.Decrypt(xmlDocument, certMy);

					obj.ResultXml = xmlDocument.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.ToString(); }
				return result;
			}

			unsafe public static bool CreateOkvedConfirmRequest(int handle, char* xmlFile, char* pchRegNum, IntPtr certMyContext)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					var regNum = new string(pchRegNum);
					if (!regNum.Any())
					{
						throw new Exception("Отсутствует регистрационный номер");
					}

					X509Certificate2 certMy = null;
					// A zero context means no certificate; Create then returns the document
					// unsigned and unchanged.
					if (certMyContext.ToPointer() != null)
					{
						certMy = new X509Certificate2(certMyContext);
						if (certMy == null)
						{
							new Exception("Неверный указатель на объект сертификата подписанта");
						}
					}

					var reqOkved = OKVEDConfirmationRequest.Create(xmlDocument, regNum, certMy);


					obj.ResultXml = reqOkved.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Posts the XML text as given with the confirmOkved SOAPAction and stores the reply
			/// text.
			/// </summary>
			unsafe public static bool SendOkvedConfirmRequest(int handle, char* xmlFile)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}
				
				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					var confirm = obj.SendRequest(xmlDocument, @"http://gtw.ws.fss.ru/openservice/okvedconfirm/confirmOkved");

					obj.ResultXml = confirm.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }

				return result;
			}

			/// <summary>
			/// Writes the transport id, the status and the creation date to the caller's buffers.
			/// The char buffers get no terminator and must be at least as long as the text. The
			/// outputs are written in order, so a later size failure leaves the earlier ones
			/// filled.
			/// </summary>
			unsafe public static bool ParseOkvedConfirmResponse(int handle, char* xmlFile, IntPtr pchRequestId, int requestIdSize, int* pRequestStatus, IntPtr pchCrDate, int crDateSize)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					if (pchRequestId == IntPtr.Zero)
					{
						throw new Exception("Отсутствует указатель на идентификатор запроса");
					}

					var resp = OKVEDConfirmationResponse.Parse(xmlDocument);

					// The default Guid text is 36 chars, so requestIdSize must be at least 36.
					obj.RequestId = resp.TransportId.ToString();
					if (obj.RequestId.Length > requestIdSize)
					{
						throw new Exception("Длина идентификатора запроса больше выделенного буфера");
					}

					Marshal.Copy(obj.RequestId.ToArray(), 0, pchRequestId, obj.RequestId.Length);

					obj.RequestStatus = (int)resp.RequestStatus;
					*pRequestStatus = obj.RequestStatus;

					// This format gives 19 chars: day, month, year, hour, minute and second
					// separated by commas.
					obj.CrDate = resp.CrDate.ToString("dd,MM,yyyy,HH,mm,ss");
					if (obj.CrDate.Length > crDateSize)
					{
						throw new Exception("Длина двты принятия больше выделенного буфера");
					}

					Marshal.Copy(obj.CrDate.ToArray(), 0, pchCrDate, obj.CrDate.Length);

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }

				return result;
			}

			/// <summary>
			/// Builds a getState request from the id text and sends it. The raw reply is stored
			/// before parsing, so when parsing fails GetResult still returns the reply. Text that
			/// is not a GUID makes Guid.Parse fail the call.
			/// </summary>
			unsafe public static bool GetState(int handle, char* pchRequestId, int* pRequestStatus)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var requestId = new string(pchRequestId);
					if (!requestId.Any())
					{
						new Exception("Идентификатор запроса");
					}

					var req = GetStateRequest.Create(Guid.Parse(requestId));

					var state = obj.SendRequest(req, @"http://gtw.ws.fss.ru/openservice/okvedconfirm/getState");

					obj.ResultXml = state.OuterXml;

					var resp = GetStateResponse.Parse(state);

					obj.RequestStatus = (int)resp.RequestStatus;
					*pRequestStatus = obj.RequestStatus;

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Passes the parsed id, the registration number and the certificate to
			/// GetResultByIdRequest.Create and stores the XML it returns. Here the certificate
			/// context is always turned into a certificate.
			/// </summary>
			unsafe public static bool CreateGetResultByIdRequest(int handle, char* pchRequestId, char* pchRegNum, IntPtr certMyContext)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var requestId = new string(pchRequestId);
					if (!requestId.Any())
					{
						new Exception("Идентификатор запроса");
					}

					var regNum = new string(pchRegNum);
					if (!regNum.Any())
					{
						throw new Exception("Отсутствует регистрационный номер");
					}

					var certMy = new X509Certificate2(certMyContext);
					if (certMy == null)
					{
						new Exception("Неверный указатель на объект сертификата подписанта");
					}

					var req = GetResultByIdRequest.Create(Guid.Parse(requestId), regNum, certMy);

					obj.ResultXml = req.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Same pattern as SendOkvedConfirmRequest, with the getResultById SOAPAction.
			/// </summary>
			unsafe public static bool SendGetResultByIdRequest(int handle, char* xmlFile)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					var protocol = obj.SendRequest(xmlDocument, @"http://gtw.ws.fss.ru/openservice/okvedconfirm/getResultById");

					obj.ResultXml = protocol.OuterXml;

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Copies the request id as ParseOkvedConfirmResponse does, and writes the status of
			/// the last claim status entry to pLastClaimStatus.
			/// </summary>
			unsafe public static bool ParseGetResultByIdResponse(int handle, char* xmlFile, IntPtr pchRequestId, int requestIdSize, int* pLastClaimStatus)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					obj.Clear();

					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					if (pchRequestId == IntPtr.Zero)
					{
						throw new Exception("Отсутствует указатель на идентификатор запроса");
					}

					var protocol = GetResultByIdResponse.GetResultByIdResponse.Parse(xmlDocument);

					obj.RequestId = protocol.RequestId.ToString();
					if (obj.RequestId.Length > requestIdSize)
					{
						throw new Exception("Длина идентификатора запроса больше выделенного буфера");
					}

					Marshal.Copy(obj.RequestId.ToArray(), 0, pchRequestId, obj.RequestId.Length);

					// When the list is empty or its last entry is null, LastClaimStatus keeps the
					// 0 set by Clear.
					if (protocol.ProcessingResult.ListClaimStatusInfo.LastOrDefault() != null)
					{
						obj.LastClaimStatus = (int)protocol.ProcessingResult.ListClaimStatusInfo.Last().Status;
					}
				
					*pLastClaimStatus = obj.LastClaimStatus;
				

					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}

			/// <summary>
			/// Does not call Clear, so an earlier ResultXml survives. A false result from
			/// Signature.VerifySign becomes a failure with Error set.
			/// </summary>
			unsafe public static bool VerifySign(int handle, char* xmlFile, bool chainValidation)
			{
				bool result = false;

				var obj = HandleToObject(handle) as ClientEx;
				if (obj == null)
				{
					return result;
				}

				try
				{
					var xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(new string(xmlFile));

					if(!Signature.VerifySign(xmlDocument, chainValidation))
					{
						throw new Exception("Неверная цифровая подпись");
					}
					
					result = true;
				}
				catch (Exception e) { obj.Error = e.Message; }
				return result;
			}
		}
	}
}
