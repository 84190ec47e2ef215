// Stand-in for the GostCryptography library (GostCryptography.Base): the members that the project's
// files call, doing real GOST work through BouncyCastle.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Gost_R3410;

namespace GostCryptography.Base
{
	public enum ProviderType
	{
		CryptoPro_2012_512 = 80
	}

	public abstract class GostHashAlgorithm : HashAlgorithm
	{
		public abstract string AlgorithmName { get; }
	}

	public abstract class GostAsymmetricAlgorithm : AsymmetricAlgorithm
	{
		public abstract GostHashAlgorithm CreateHashAlgorithm();

		/// <summary>
		/// The certificate of the key container; with checkPublicKey, null unless it carries the
		/// container's private key.
		/// </summary>
		public abstract X509Certificate2 GetCertificate(bool checkPublicKey);

		public abstract byte[] CreateSignature(byte[] hash);

		public abstract bool VerifySignature(byte[] hash, byte[] signature);
	}

	public static class X509CertificateHelper
	{
		public static AsymmetricAlgorithm GetPublicKeyAlgorithm(this X509Certificate2 certificate)
		{
			return new Gost_R3410_2012_256_AsymmetricAlgorithm(certificate, false);
		}

		/// <summary>
		/// The private key of the certificate, from the key container that holds the certificate.
		/// </summary>
		public static AsymmetricAlgorithm GetPrivateKeyAlgorithm(this X509Certificate2 certificate)
		{
			return new Gost_R3410_2012_256_AsymmetricAlgorithm(certificate, true);
		}

		public static X509Certificate2 GetCertificate(AsymmetricAlgorithm key, bool checkPublicKey)
		{
			return ((GostAsymmetricAlgorithm)key).GetCertificate(checkPublicKey);
		}
	}
}

namespace GostCryptography.Config
{
	public static class GostCryptoConfig
	{
		public static Base.ProviderType ProviderType_2012_512 { get; set; } = Base.ProviderType.CryptoPro_2012_512;
	}
}

namespace GostCryptography.Native
{
	/// <summary>
	/// Stands in for the CSP's key handle: this stand-in holds keys in managed memory.
	/// </summary>
	public sealed class SafeKeyHandleImpl : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeKeyHandleImpl() : base(true)
		{
		}

		protected override bool ReleaseHandle()
		{
			return true;
		}
	}
}
