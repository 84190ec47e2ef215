// Stand-in for the CryptoPro .NET (Sharpei) types that FssOved names. They hand on to the
// GostCryptography stand-in, which does the GOST work.
using System.Security.Cryptography;
using GostCryptography.Base;
using GostCryptography.Gost_28147_89;
using GostCryptography.Gost_R3410;
using GostCryptography.Xml;

namespace CryptoPro.Sharpei
{
	public abstract class Gost28147 : Gost_28147_89_SymmetricAlgorithm
	{
	}

	public sealed class Gost28147CryptoServiceProvider : Gost28147
	{
	}

	/// <summary>
	/// A GOST R 34.10-2001 key: the stand-in has none.
	/// </summary>
	public abstract class Gost3410 : GostAsymmetricAlgorithm
	{
	}

	public class Gost3410_2012_256 : Gost_R3410_2012_256_AsymmetricAlgorithm
	{
		public Gost3410_2012_256(CspParameters parameters) : base(parameters)
		{
		}
	}

	public enum GostKeyWrapMethod
	{
		CryptoProKeyWrap
	}
}

namespace CryptoPro.Sharpei.Xml
{
	public static class CPEncryptedXml
	{
		public static byte[] EncryptKey(Gost28147 sessionKey, GostAsymmetricAlgorithm publicKey, GostKeyWrapMethod wrapMethod = GostKeyWrapMethod.CryptoProKeyWrap)
		{
			return GostEncryptedXml.EncryptKey(sessionKey, publicKey);
		}

		public static SymmetricAlgorithm DecryptKeyClass(byte[] keyData, GostAsymmetricAlgorithm privateKey, string symmetricAlgorithmUri)
		{
			return GostEncryptedXml.DecryptKey(keyData, privateKey);
		}
	}
}
