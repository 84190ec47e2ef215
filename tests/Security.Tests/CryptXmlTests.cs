/*
 * Tests call the native-facing CryptXml interface the way a C++ caller would. Each object is
 * created by type name into an integer handle, and strings go in as pinned char pointers. Results
 * and errors come back through the Native helpers, which ask for the size first and then for the
 * copy. Signatures made by SignXml (certificate handle) and SignXml2 (container name and password)
 * are checked both by the interface's own VerifySignXml and by the framework SignedXml. Encryption
 * tests call EncryptXml directly and decrypt with FssSEDO.Crypt.Encryption to prove a full round
 * trip.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using CryptXml;
using GostCryptography.Base;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The class is unsafe because every interface call takes char, int or bool pointers; each
	/// fixed block pins its string only for the call it guards.
	/// </summary>
	public unsafe class CryptXmlTests
	{
		/// <summary>
		/// Number 42 is the value later edited to 43 to tamper with signed content, and the Text
		/// word is what the encryption tests expect to vanish after encryption and come back after
		/// decryption.
		/// </summary>
		private const string Xml = "<Report><Number>42</Number><Text>секрет</Text></Report>";

		/// <summary>
		/// The type name "SignatureXml" gives a nonzero handle here, while "Client" gives 0 from
		/// this interface.
		/// </summary>
		private static int Create()
		{
			fixed (char* type = "SignatureXml")
				return Interface.CreateObject(type);
		}

		/// <summary>
		/// The signature must be a direct child of Report, and its digest and signature method URIs
		/// must be the GOST R 34.11-2012 and 34.10-2012 256-bit ones. The check uses only the
		/// certificate's public key, so it tests the signature and not any certificate chain.
		/// </summary>
		private static void AssertSignedByInsurer(string result)
		{
			var document = Native.Load(result);
			var signature = (XmlElement)document.SelectSingleNode("/Report/ds:Signature", Native.Names(document));
			Assert.Equal("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256", signature.SelectSingleNode(".//ds:DigestMethod/@Algorithm", Native.Names(document)).Value);
			Assert.Equal("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256", signature.SelectSingleNode(".//ds:SignatureMethod/@Algorithm", Native.Names(document)).Value);
			var signedXml = new SignedXml(document);
			signedXml.LoadXml(signature);
			Assert.True(signedXml.CheckSignature(Native.Certificate("insurer").GetPublicKeyAlgorithm()));
			// SignedXml recomputes the reference digests on each CheckSignature, so editing 42 to
			// 43 after loading must make the second check fail.
			document.SelectSingleNode("/Report/Number").InnerText = "43";
			Assert.False(signedXml.CheckSignature(Native.Certificate("insurer").GetPublicKeyAlgorithm()));
		}

		[Fact]
		public void HandlesAndErrors()
		{
			fixed (char* other = "Client")
				Assert.Equal(0, Interface.CreateObject(other));
			var handle = Create();
			Assert.NotEqual(0, handle);
			// Malformed XML makes SignXml return false, and the handle's error text then names the
			// parser's XmlException.
			fixed (char* xml = "<not xml")
				Assert.False(Interface.SignXml(handle, xml, Native.Certificate("insurer").Handle));
			Assert.Contains("XmlException", Native.Error(Interface.GetError, handle));
			// Once deleted, the handle no longer resolves: GetError reports a length of 0 and
			// GetResult returns false.
			Interface.DeleteObject(handle);
			Assert.Equal(0, Interface.GetError(handle, IntPtr.Zero, 0));
			int size;
			Assert.False(Interface.GetResult(handle, IntPtr.Zero, &size));
		}

		[Fact]
		public void SignXmlWithCertificate()
		{
			var handle = Create();
			fixed (char* xml = Xml)
				Assert.True(Interface.SignXml(handle, xml, Native.Certificate("insurer").Handle));
			AssertSignedByInsurer(Native.Result(Interface.GetResult, handle));
			// This reads the same result again into a buffer with a capacity of 10 and expects the
			// full length back with nothing written past ten characters.
			Native.AssertCapacityKept(Interface.GetResult, handle);
		}

		[Fact]
		public void SignXml2WithContainer()
		{
			var handle = Create();
			fixed (char* xml = Xml, container = "insurer", empty = "", wrong = "wrong")
			{
				// An empty password is accepted for the insurer container. The next two calls show
				// that an empty container name and a wrong password each make the call fail with a
				// specific error.
				Assert.True(Interface.SignXml2(handle, xml, container, empty));
				AssertSignedByInsurer(Native.Result(Interface.GetResult, handle));

				Assert.False(Interface.SignXml2(handle, xml, empty, empty));
				Assert.Contains("Пустая строка имени котейнера", Native.Error(Interface.GetError, handle));

				Assert.False(Interface.SignXml2(handle, xml, container, wrong));
				Assert.Contains("Неверный пароль", Native.Error(Interface.GetError, handle));
			}
		}

		/// <summary>
		/// Two outcomes come back separately: the return value says whether the call ran, and
		/// result says whether the signature matched. result starts false before it is pinned and
		/// passed as the out pointer.
		/// </summary>
		private static bool VerifySignXml(int handle, string signed, out bool result, string certificate = "insurer")
		{
			result = false;
			fixed (char* xml = signed)
			fixed (bool* pResult = &result)
				return Interface.VerifySignXml(handle, xml, Native.Certificate(certificate).Handle, pResult);
		}

		[Fact]
		public void VerifySignXmlChainAndSignature()
		{
			// The insurer certificate becomes a CurrentUser root before any chain check, while fss
			// stays untrusted; that is why the signature made with the fss container fails below.
			Native.TrustInsurer();
			var handle = Create();
			string signed, signedByFss;
			fixed (char* xml = Xml, container = "fss", empty = "")
			{
				Assert.True(Interface.SignXml(handle, xml, Native.Certificate("insurer").Handle));
				signed = Native.Result(Interface.GetResult, handle);
				Assert.True(Interface.SignXml2(handle, xml, container, empty));
				signedByFss = Native.Result(Interface.GetResult, handle);
			}
			// Three cases where the call succeeds. The untouched document gives true. The edited
			// Number gives false. The check against the fss certificate also gives false, because
			// that key did not make the signature.
			Assert.True(VerifySignXml(handle, signed, out var result));
			Assert.True(result);
			Assert.True(VerifySignXml(handle, signed.Replace("<Number>42", "<Number>43"), out result));
			Assert.False(result);
			Assert.True(VerifySignXml(handle, signed, out result, "fss"));
			Assert.False(result);

			// Unlike the cases above, a signature made with the fss container makes the call
			// itself fail, with a chain error in the handle's error text.
			Assert.False(VerifySignXml(handle, signedByFss, out _));
			Assert.Contains("Цепочка не прошла проверку", Native.Error(Interface.GetError, handle));
			Assert.False(VerifySignXml(handle, Xml, out _));
			Assert.Contains("Отсутствует элемент 'Signature'.", Native.Error(Interface.GetError, handle));
		}

		/// <summary>
		/// Encrypt replaces the Text element with an EncryptedData of element type. The content
		/// uses gost28147, and the session key uses the 2012-256 key transport. The first
		/// certificate passed, the insurer, is the one embedded in the EncryptedKey.
		/// </summary>
		[Fact]
		public void EncryptForFss()
		{
			var document = Native.Load(Xml);
			var element = (XmlElement)document.SelectSingleNode("/Report/Text");
			EncryptXml.Encrypt(element, Native.Certificate("insurer"), Native.Certificate("fss"));

			var names = Native.Names(document);
			var encryptedData = (XmlElement)document.SelectSingleNode("/Report/enc:EncryptedData", names);
			Assert.Equal(EncryptedXml.XmlEncElementUrl, encryptedData.GetAttribute("Type"));
			Assert.Equal("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147", encryptedData.SelectSingleNode("enc:EncryptionMethod/@Algorithm", names).Value);
			Assert.Equal(Native.Transport2012_256, encryptedData.SelectSingleNode("ds:KeyInfo/enc:EncryptedKey/enc:EncryptionMethod/@Algorithm", names).Value);
			Assert.Equal(Convert.ToBase64String(Native.Certificate("insurer").RawData), encryptedData.SelectSingleNode(".//enc:EncryptedKey//ds:X509Certificate", names).InnerText);
			Assert.DoesNotContain("секрет", document.OuterXml);
			FssSEDO.Crypt.Encryption.Decrypt(document, Native.Certificate("fss"));
			// The expected text comes from a fresh load with whitespace preserved, so decryption
			// must restore the document exactly, character for character.
			Assert.Equal(Native.Load(Xml).OuterXml, document.OuterXml);
		}

		[Fact]
		public void EncryptXmlDocumentForTwoRecipients()
		{
			var document = Native.Load(Xml);
			// The plain text is captured first because encryption replaces the root element
			// itself.
			var plain = document.DocumentElement.OuterXml;
			var encrypted = EncryptXml.EncryptXmlDocument(document.DocumentElement, new[] { Native.Certificate("insurer"), Native.Certificate("fss") });
			// The element returned is the document's new root, the EncryptedData, which is what
			// the query below finds at the top level.
			Assert.Same(document.DocumentElement, encrypted);

			var names = Native.Names(document);
			var encryptedData = (XmlElement)document.SelectSingleNode("/enc:EncryptedData", names);
			Assert.Equal(EncryptedXml.XmlEncElementUrl, encryptedData.GetAttribute("Type"));
			var keys = encryptedData.SelectNodes("ds:KeyInfo/enc:EncryptedKey", names);
			// There is one EncryptedKey per recipient, in array order, so keys[1] belongs to fss
			// and holds the fss certificate and a DataReference to #EncryptedElement1.
			Assert.Equal(2, keys.Count);
			Assert.Equal(Native.Transport2012_256, keys[0].SelectSingleNode("enc:EncryptionMethod/@Algorithm", names).Value);
			Assert.Equal(Convert.ToBase64String(Native.Certificate("fss").RawData), keys[1].SelectSingleNode(".//ds:X509Certificate", names).InnerText);
			Assert.Equal("#EncryptedElement1", keys[1].SelectSingleNode("enc:ReferenceList/enc:DataReference/@URI", names).Value);
			Assert.DoesNotContain("секрет", document.OuterXml);
			FssSEDO.Crypt.Encryption.Decrypt(document, Native.Certificate("fss"));
			// The document held only its root, so once decrypted its whole text must equal the
			// root's original text.
			Assert.Equal(plain, document.OuterXml);
		}
	}
}
