// Stand-in for the GostCryptography library (GostCryptography.Xml): XML signature and encryption
// with the GOST algorithms, registered with CryptoConfig under the CryptoPro XML URIs.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Gost_28147_89;
using GostCryptography.Gost_R3410;
using GostCryptography.Gost_R3411;

namespace GostCryptography.Xml
{
	public delegate XmlElement GetIdElementDelegate(XmlDocument document, string idValue);

	public class GostSignedXml : SignedXml
	{
		public const string XmlDsigGostR3410_2012_256Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

		static GostSignedXml()
		{
			CryptoConfig.AddAlgorithm(typeof(Gost_R3411_2012_256_HashAlgorithm), Gost_R3411_2012_256_HashAlgorithm.AlgorithmNameValue);
			CryptoConfig.AddAlgorithm(typeof(GostSignatureDescription), XmlDsigGostR3410_2012_256Url);
		}

		public GostSignedXml(XmlDocument document) : base(document)
		{
		}

		public GostSignedXml(XmlElement element) : base(element)
		{
		}

		public GetIdElementDelegate GetIdElementHandler { get; set; }

		public void SetSigningCertificate(X509Certificate2 certificate)
		{
			SigningKey = certificate.GetPrivateKeyAlgorithm();
			SignedInfo.SignatureMethod = SigningKey.SignatureAlgorithm;
		}

		public override XmlElement GetIdElement(XmlDocument document, string idValue)
		{
			return GetIdElementHandler != null ? GetIdElementHandler(document, idValue) : base.GetIdElement(document, idValue);
		}

		public new bool CheckSignature(X509Certificate2 certificate, bool verifySignatureOnly)
		{
			return (verifySignatureOnly || certificate.Verify()) && CheckSignature(certificate.GetPublicKeyAlgorithm());
		}
	}

	public sealed class GostSignatureDescription : SignatureDescription
	{
		public GostSignatureDescription()
		{
			KeyAlgorithm = typeof(GostAsymmetricAlgorithm).AssemblyQualifiedName;
		}

		public override HashAlgorithm CreateDigest()
		{
			return new Gost_R3411_2012_256_HashAlgorithm();
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			return new Formatter { Key = (GostAsymmetricAlgorithm)key };
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			return new Deformatter { Key = (GostAsymmetricAlgorithm)key };
		}

		private sealed class Formatter : AsymmetricSignatureFormatter
		{
			public GostAsymmetricAlgorithm Key;
			public override void SetKey(AsymmetricAlgorithm key) { Key = (GostAsymmetricAlgorithm)key; }
			public override void SetHashAlgorithm(string strName) { }
			public override byte[] CreateSignature(byte[] rgbHash) { return Key.CreateSignature(rgbHash); }
		}

		private sealed class Deformatter : AsymmetricSignatureDeformatter
		{
			public GostAsymmetricAlgorithm Key;
			public override void SetKey(AsymmetricAlgorithm key) { Key = (GostAsymmetricAlgorithm)key; }
			public override void SetHashAlgorithm(string strName) { }
			public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) { return Key.VerifySignature(rgbHash, rgbSignature); }
		}
	}

	public class GostEncryptedXml : EncryptedXml
	{
		public GostEncryptedXml()
		{
		}

		public GostEncryptedXml(XmlDocument document) : base(document)
		{
		}

		/// <summary>
		/// For gost28147 the IV is the first GOST 28147-89 block (8 bytes) of the cipher value.
		/// </summary>
		public override byte[] GetDecryptionIV(EncryptedData encryptedData, string symmetricAlgorithmUri)
		{
			if ((symmetricAlgorithmUri ?? encryptedData.EncryptionMethod?.KeyAlgorithm) != Gost_28147_89_SymmetricAlgorithm.AlgorithmNameValue)
				return base.GetDecryptionIV(encryptedData, symmetricAlgorithmUri);
			var iv = new byte[8];
			System.Buffer.BlockCopy(encryptedData.CipherData.CipherValue, 0, iv, 0, iv.Length);
			return iv;
		}

		/// <summary>
		/// The session key wrapped for the recipient's public key (GostR3410-KeyTransport).
		/// </summary>
		public static byte[] EncryptKey(Gost_28147_89_SymmetricAlgorithm sessionKey, GostAsymmetricAlgorithm publicKey)
		{
			return KeyTransport.Wrap(sessionKey.Key, sessionKey.CipherOid, ((Gost_R3410_2012_256_AsymmetricAlgorithm)publicKey).PublicKey);
		}

		/// <summary>
		/// The session key that EncryptKey wrapped, recovered with the recipient's private key.
		/// </summary>
		public static Gost_28147_89_SymmetricAlgorithm DecryptKey(byte[] keyData, GostAsymmetricAlgorithm privateKey)
		{
			return KeyTransport.Unwrap(keyData, ((Gost_R3410_2012_256_AsymmetricAlgorithm)privateKey).PrivateKey);
		}
	}
}
