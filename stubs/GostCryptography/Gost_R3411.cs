// Stand-in for the GostCryptography library: GOST R 34.11-2012 (256) hashing through BouncyCastle.
using GostCryptography.Base;
using Org.BouncyCastle.Crypto.Digests;

namespace GostCryptography.Gost_R3411
{
	public sealed class Gost_R3411_2012_256_HashAlgorithm : GostHashAlgorithm
	{
		public const string AlgorithmNameValue = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";

		private readonly Gost3411_2012_256Digest digest = new Gost3411_2012_256Digest();

		public Gost_R3411_2012_256_HashAlgorithm()
		{
			HashSizeValue = 256;
		}

		public override string AlgorithmName => AlgorithmNameValue;

		public override void Initialize()
		{
			digest.Reset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			digest.BlockUpdate(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			var hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}
}
