/*
 * Tests drive the native-style Adapter entry points and the managed signing and encryption classes
 * against a small sample message. Each adapter test creates a handle, passes pinned UTF-16 strings
 * and certificate handles, then reads the output through GetResult or the failure text through
 * GetError on that same handle. AssertSignedEnvelope checks the shared signed-envelope layout and
 * verifies the signature with GostSignedXml. The encryption tests decrypt the output in place and
 * compare the Body to the input message.
 */
using System;
using System.Xml;
using FssSEDO.Crypt;
using FssSEDO.Crypt.Adapter;
using GostCryptography.Base;
using GostCryptography.Xml;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Marked unsafe because every adapter call takes char pointers obtained by pinning strings
	/// with fixed.
	/// </summary>
	public unsafe class SedoTests
	{
		/// <summary>
		/// The text element's value is the one later checked as absent from encrypted output, and
		/// it is overwritten in VerifySign to break the signature.
		/// </summary>
		private const string Xml = "<sedo:message xmlns:sedo=\"http://www.fss.ru/integration/types/sedo/v01\"><sedo:text>секрет</sedo:text></sedo:message>";

		/// <summary>
		/// No handle check here; HandlesAndResultCapacity shows that a 0 return means no object was
		/// created.
		/// </summary>
		private static int Create()
		{
			fixed (char* type = "Client")
				return Adapter.CreateObject(type);
		}

		/// <summary>
		/// For ogrn "1027700000000" the actor becomes ".../recipient/1027700000000" and the Body
		/// must carry wsu:Id "OGRN_1027700000000".
		/// </summary>
		private static XmlDocument AssertSignedEnvelope(string result, string ogrn)
		{
			var document = Native.Load(result);
			var names = Native.Names(document);
			var actor = "http://eln.fss.ru/actor/recipient/" + ogrn;
			Assert.Equal(Convert.ToBase64String(Native.Certificate("fss").RawData), document.SelectSingleNode("/soap:Envelope/soap:Header/ds:X509Certificate", names).InnerText);
			var security = (XmlElement)document.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security", names);
			// The same actor string must appear both as the Security actor and as the token's wsu
			// Id.
			Assert.Equal(actor, security.GetAttribute("actor", "http://schemas.xmlsoap.org/soap/envelope/"));
			var token = (XmlElement)security.SelectSingleNode("wsse:BinarySecurityToken", names);
			Assert.Equal(actor, token.GetAttribute("Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"));
			Assert.Equal(Convert.ToBase64String(Native.Certificate("insurer").RawData), token.InnerText);
			Assert.NotNull(document.SelectSingleNode("/soap:Envelope/soap:Body[@wsu:Id='OGRN_" + ogrn + "']/sedo:message", WithSedo(names)));

			// The handler resolves each signature reference by looking for any element whose
			// wsu:Id equals the referenced id.
			var signedXml = new GostSignedXml(document)
			{
				GetIdElementHandler = (d, id) => (XmlElement)d.SelectSingleNode("//*[@wsu:Id='" + id + "']", names)
			};
			signedXml.LoadXml((XmlElement)security.SelectSingleNode("ds:Signature", names));
			// The check uses the insurer certificate's key, so it passes only if the insurer
			// signed.
			Assert.True(signedXml.CheckSignature(Native.Certificate("insurer").GetPublicKeyAlgorithm()));
			return document;
		}

		/// <summary>
		/// Adds the prefix to the given manager and returns that same instance.
		/// </summary>
		private static XmlNamespaceManager WithSedo(XmlNamespaceManager names)
		{
			names.AddNamespace("sedo", "http://www.fss.ru/integration/types/sedo/v01");
			return names;
		}

		[Fact]
		public void HandlesAndResultCapacity()
		{
			// Only the "Client" type name yields an object here; another type name gives handle 0.
			fixed (char* other = "SignatureXml")
				Assert.Equal(0, Adapter.CreateObject(other));
			var handle = Create();
			Assert.True(Adapter.InitClient(handle));
			fixed (char* xml = Xml)
				Assert.True(Adapter.Encrypt(handle, xml, Native.Certificate("fss").Handle));
			// Runs after a successful Encrypt, so a result is present on the handle.
			Native.AssertCapacityKept(Adapter.GetResult, handle);

			// After deletion the handle is dead: InitClient fails, and so does GetResult even when
			// it is given a null buffer and a size pointer.
			Adapter.DeleteObject(handle);
			Assert.False(Adapter.InitClient(handle));
			var size = 0;
			Assert.False(Adapter.GetResult(handle, IntPtr.Zero, &size));
		}

		[Fact]
		public void SignWithCertificate()
		{
			var handle = Create();
			fixed (char* xml = Xml, ogrn = "1027700000000", noMchd = "")
				Assert.True(Adapter.Sign(handle, xml, Native.Certificate("insurer").Handle, Native.Certificate("fss").Handle, ogrn, noMchd));
			var document = AssertSignedEnvelope(Native.Result(Adapter.GetResult, handle), "1027700000000");
			Assert.Null(document.SelectSingleNode("//ds:Object", Native.Names(document)));
		}

		[Fact]
		public void SignWithPowerOfAttorney()
		{
			var handle = Create();
			var mchdId = Guid.NewGuid().ToString();
			fixed (char* xml = Xml, ogrn = "1027700000000", mchd = mchdId)
				Assert.True(Adapter.Sign(handle, xml, Native.Certificate("insurer").Handle, Native.Certificate("fss").Handle, ogrn, mchd));
			var document = AssertSignedEnvelope(Native.Result(Adapter.GetResult, handle), "1027700000000");
			var names = Native.Names(document);
			names.AddNamespace("sig", "urn:ru:fss:integration:types:signature:v01");
			names.AddNamespace("mchd", "urn:ru:fss:integration:types:mchd:v01");
			// The signature Reference Id and the authority referenceId must match to link the
			// power of attorney to the signature.
			Assert.Equal("Reference_1", document.SelectSingleNode("//ds:Reference/@Id", names).Value);
			Assert.Equal("Reference_1", document.SelectSingleNode("//ds:Object/sig:authorities/sig:authority/sig:referenceId", names).InnerText);
			Assert.Equal(mchdId, document.SelectSingleNode("//ds:Object/sig:authorities/sig:authority/mchd:powerOfAttorneyLink/mchd:uuid", names).InnerText);
		}

		[Fact]
		public void Sign2WithContainer()
		{
			var handle = Create();
			// Sign2 loads the key from the container named "insurer"; the empty password succeeds,
			// "wrong" fails, and both calls reuse one handle.
			fixed (char* xml = Xml, container = "insurer", empty = "", wrong = "wrong", ogrn = "1027700000000")
			{
				Assert.True(Adapter.Sign2(handle, xml, container, empty, Native.Certificate("fss").Handle, ogrn, empty));
				AssertSignedEnvelope(Native.Result(Adapter.GetResult, handle), "1027700000000");

				Assert.False(Adapter.Sign2(handle, xml, container, wrong, Native.Certificate("fss").Handle, ogrn, empty));
				// The error text is read from the handle that failed.
				Assert.Contains("Неверный пароль", Native.Error(Adapter.GetError, handle));
			}
		}

		[Fact]
		public void EncryptForFss()
		{
			var handle = Create();
			fixed (char* xml = Xml)
				Assert.True(Adapter.Encrypt(handle, xml, Native.Certificate("fss").Handle));
			var document = Native.Load(Native.Result(Adapter.GetResult, handle));
			var names = Native.Names(document);
			var encryptedData = (XmlElement)document.SelectSingleNode("/soap:Envelope/soap:Body/enc:EncryptedData", names);
			Assert.NotNull(document.SelectSingleNode("/soap:Envelope/soap:Header", names));
			Assert.Equal("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147", encryptedData.SelectSingleNode("enc:EncryptionMethod/@Algorithm", names).Value);
			Assert.Equal(Convert.ToBase64String(Native.Certificate("fss").RawData), encryptedData.SelectSingleNode(".//enc:EncryptedKey//ds:X509Certificate", names).InnerText);
			// The key transport algorithm must equal Native.Transport2012_256.
			Assert.Equal(Native.Transport2012_256, encryptedData.SelectSingleNode(".//enc:EncryptedKey/enc:EncryptionMethod/@Algorithm", names).Value);
			Assert.DoesNotContain("секрет", document.OuterXml);
			// Decrypts in place with the fss certificate, which the data was encrypted to;
			// afterwards the Body's inner XML must equal the original root element.
			Encryption.Decrypt(document, Native.Certificate("fss"));
			Assert.Equal(Native.Load(Xml).DocumentElement.OuterXml, document.SelectSingleNode("/soap:Envelope/soap:Body", names).InnerXml);
		}

		/// <summary>
		/// Signs with the managed Request.Sign directly, without going through the adapter.
		/// </summary>
		private static XmlDocument SignedEnvelope()
		{
			var document = Native.Load(Xml);
			Request.Sign(document, Native.Certificate("insurer"), Native.Certificate("fss"), "1027700000000", "");
			return document;
		}

		[Fact]
		public void DecryptSignedEnvelope()
		{
			var document = SignedEnvelope();
			// The signed Body is kept as a string so the round trip can be compared after
			// decryption.
			var signed = document.OuterXml;
			Envelope.Encrypt(document, Native.Certificate("fss"));

			// The insurer certificate does not match the encrypted key, so decryption throws
			// rather than returning the document unchanged.
			var exception = Assert.Throws<Exception>(() => Encryption.Decrypt(document, Native.Certificate("insurer")));
			Assert.Equal("Ключ для расшифрования сообщения не найден.", exception.Message);
			Encryption.Decrypt(document, Native.Certificate("fss"));
			Assert.Equal(signed, document.SelectSingleNode("/soap:Envelope/soap:Body", Native.Names(document)).InnerXml);
		}

		[Fact]
		public void VerifySign()
		{
			Native.TrustInsurer();
			var document = SignedEnvelope();
			Assert.True(FssSEDO.Crypt.Signature.VerifySign(document, true));
			// Changing the text after signing must make verification fail, which shows the message
			// content is covered by the signature.
			document.SelectSingleNode("//*[local-name()='text']").InnerText = "изменено";
			Assert.False(FssSEDO.Crypt.Signature.VerifySign(document, true));

			// An unsigned message has no Security element, so VerifySign throws instead of
			// returning false.
			var exception = Assert.Throws<Exception>(() => FssSEDO.Crypt.Signature.VerifySign(Native.Load(Xml), false));
			Assert.Equal("Отсутствует элемент 'Security'.", exception.Message);
		}
	}
}
