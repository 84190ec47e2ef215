// Stand-in for the GostCryptography library and the CryptoPro CSP key containers: GOST R 34.10-2012
// (256) keys and signatures through BouncyCastle. A key container is a PKCS#12 file named after the
// container in the folder that GOST_KEY_CONTAINERS names (unset: "containers" beside the binaries).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;
using GostCryptography.Gost_R3411;
using GostCryptography.Xml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace GostCryptography.Gost_R3410
{
	public class Gost_R3410_2012_256_AsymmetricAlgorithm : GostAsymmetricAlgorithm
	{
		public const string KeyAlgorithmOid = "1.2.643.7.1.1.1.1";

		private readonly X509Certificate2 certificate;

		internal readonly ECPublicKeyParameters PublicKey;

		internal readonly ECPrivateKeyParameters PrivateKey;

		/// <summary>
		/// Only KeyContainerName and KeyPassword are read, and ProviderType and the other
		/// CspParameters fields are ignored, whereas the library opens the named container through
		/// the CSP of that provider type.
		/// </summary>
		public Gost_R3410_2012_256_AsymmetricAlgorithm(CspParameters providerParameters)
		{
			var password = "";
			if (providerParameters.KeyPassword != null)
			{
				var pointer = Marshal.SecureStringToGlobalAllocUnicode(providerParameters.KeyPassword);
				try { password = Marshal.PtrToStringUni(pointer); }
				finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
			}
			PrivateKey = KeyContainers.Open(providerParameters.KeyContainerName, password, out certificate);
			PublicKey = ReadPublicKey(certificate);
			Init();
		}

		internal Gost_R3410_2012_256_AsymmetricAlgorithm(X509Certificate2 certificate, bool withPrivateKey)
		{
			this.certificate = certificate;
			PublicKey = ReadPublicKey(certificate);
			if (withPrivateKey)
				PrivateKey = KeyContainers.Find(certificate);
			Init();
		}

		private void Init()
		{
			KeySizeValue = 256;
			LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
		}

		private static ECPublicKeyParameters ReadPublicKey(X509Certificate2 certificate)
		{
			if (certificate.GetKeyAlgorithm() != KeyAlgorithmOid)
				throw new CryptographicException("The certificate key is not a GOST R 34.10-2012 (256) key: " + certificate.GetKeyAlgorithm());
			return (ECPublicKeyParameters)new X509CertificateParser().ReadCertificate(certificate.RawData).GetPublicKey();
		}

		public override string SignatureAlgorithm => GostSignedXml.XmlDsigGostR3410_2012_256Url;

		public override GostHashAlgorithm CreateHashAlgorithm()
		{
			return new Gost_R3411_2012_256_HashAlgorithm();
		}

		public override X509Certificate2 GetCertificate(bool checkPublicKey)
		{
			if (checkPublicKey && (PrivateKey == null || !PublicKey.Parameters.G.Multiply(PrivateKey.D).Equals(PublicKey.Q)))
				return null;
			return certificate;
		}

		// The signature value is s || r, 32 bytes each, big-endian (RFC 4491).
		public override byte[] CreateSignature(byte[] hash)
		{
			if (PrivateKey == null)
				throw new CryptographicException("The key has no private part.");
			var signer = new ECGost3410Signer();
			signer.Init(true, new ParametersWithRandom(PrivateKey, new SecureRandom()));
			var rs = signer.GenerateSignature(hash);
			return BigIntegers.AsUnsignedByteArray(32, rs[1]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[0])).ToArray();
		}

		public override bool VerifySignature(byte[] hash, byte[] signature)
		{
			if (signature.Length != 64)
				return false;
			var signer = new ECGost3410Signer();
			signer.Init(false, PublicKey);
			return signer.VerifySignature(hash, new BigInteger(1, signature, 32, 32), new BigInteger(1, signature, 0, 32));
		}
	}

	internal static class KeyContainers
	{
		private static string Folder
		{
			get
			{
				var folder = Environment.GetEnvironmentVariable("GOST_KEY_CONTAINERS");
				return string.IsNullOrEmpty(folder) ? Path.Combine(AppContext.BaseDirectory, "containers") : folder;
			}
		}

		public static ECPrivateKeyParameters Open(string containerName, string password, out X509Certificate2 certificate)
		{
			var path = Path.Combine(Folder, containerName + ".pfx");
			if (string.IsNullOrEmpty(containerName) || !File.Exists(path))
				throw new CryptographicException("Набор ключей не существует: " + containerName);
			var store = new Pkcs12StoreBuilder().Build();
			try
			{
				using (var stream = File.OpenRead(path))
					store.Load(stream, password.ToCharArray());
			}
			catch (IOException e)
			{
				throw new CryptographicException("Неверный пароль ключевого контейнера " + containerName, e);
			}
			var alias = store.Aliases.First(store.IsKeyEntry);
			certificate = X509CertificateLoader.LoadCertificate(store.GetCertificate(alias).Certificate.GetEncoded());
			return (ECPrivateKeyParameters)store.GetKey(alias).Key;
		}

		/// <summary>
		/// The private key of the container that holds the certificate, opened with an empty password.
		/// </summary>
		public static ECPrivateKeyParameters Find(X509Certificate2 certificate)
		{
			foreach (var path in Directory.GetFiles(Folder, "*.pfx"))
			{
				try
				{
					var key = Open(Path.GetFileNameWithoutExtension(path), "", out var found);
					if (found.RawData.SequenceEqual(certificate.RawData))
						return key;
				}
				catch (CryptographicException)
				{
				}
			}
			throw new CryptographicException("Закрытый ключ сертификата не найден: " + certificate.Subject);
		}
	}
}
