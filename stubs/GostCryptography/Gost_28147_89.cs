// Stand-in for the GostCryptography library: GOST 28147-89 through BouncyCastle, in the mode and
// padding that the caller (EncryptedXml) sets.
using System.Collections.Generic;
using System.Security.Cryptography;
using GostCryptography.Native;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace GostCryptography.Gost_28147_89
{
	public class Gost_28147_89_SymmetricAlgorithm : SymmetricAlgorithm
	{
		public const string AlgorithmNameValue = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

		// Cipher parameter sets (RFC 4357 and RFC 7836) and the S-box of each; BouncyCastle lacks
		// the tc26 Z S-box, which is that of GOST R 34.12-2015 (RFC 7836, appendix C).
		private static readonly Dictionary<string, byte[]> SBoxes = new Dictionary<string, byte[]>
		{
			{ "1.2.643.2.2.31.1", Gost28147Engine.GetSBox("E-A") },
			{ "1.2.643.2.2.31.2", Gost28147Engine.GetSBox("E-B") },
			{ "1.2.643.2.2.31.3", Gost28147Engine.GetSBox("E-C") },
			{ "1.2.643.2.2.31.4", Gost28147Engine.GetSBox("E-D") },
			{ "1.2.643.7.1.2.5.1.1", new byte[]
				{
					12, 4, 6, 2, 10, 5, 11, 9, 14, 8, 13, 7, 0, 3, 15, 1,
					6, 8, 2, 3, 9, 10, 5, 12, 1, 14, 4, 7, 11, 13, 0, 15,
					11, 3, 5, 8, 2, 15, 10, 13, 14, 1, 7, 4, 12, 9, 6, 0,
					12, 8, 2, 1, 13, 4, 15, 6, 7, 0, 10, 5, 3, 14, 9, 11,
					7, 15, 5, 10, 8, 1, 6, 13, 0, 9, 3, 14, 11, 4, 2, 12,
					5, 13, 15, 6, 9, 2, 12, 10, 11, 7, 8, 1, 4, 3, 14, 0,
					8, 14, 2, 5, 6, 9, 1, 12, 15, 4, 11, 0, 13, 10, 3, 7,
					1, 7, 14, 13, 0, 5, 8, 3, 4, 15, 10, 6, 9, 12, 11, 2,
				}
			},
		};

		public Gost_28147_89_SymmetricAlgorithm()
		{
			KeySizeValue = 256;
			BlockSizeValue = 64;
			LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
			LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
		}

		public string AlgorithmName => AlgorithmNameValue;

		public string CipherOid { get; set; } = "1.2.643.2.2.31.1";

		/// <summary>
		/// Returns a new handle that wraps no key and is invalid, since its value is zero, unlike
		/// the library, whose handle refers to the key held by the CSP.
		/// </summary>
		public SafeKeyHandleImpl GetSafeHandle()
		{
			return new SafeKeyHandleImpl();
		}

		internal static byte[] SBox(string cipherOid)
		{
			if (!SBoxes.TryGetValue(cipherOid, out var sBox))
				throw new CryptographicException("Unknown GOST 28147-89 parameter set " + cipherOid);
			return sBox;
		}

		internal static ICipherParameters KeyParameters(byte[] key, string cipherOid)
		{
			return new ParametersWithSBox(new KeyParameter(key), SBox(cipherOid));
		}

		public override void GenerateKey()
		{
			KeyValue = RandomNumberGenerator.GetBytes(32);
		}

		public override void GenerateIV()
		{
			IVValue = RandomNumberGenerator.GetBytes(8);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CryptoTransform(CreateCipher(true, rgbKey, rgbIV));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CryptoTransform(CreateCipher(false, rgbKey, rgbIV));
		}

		private IBufferedCipher CreateCipher(bool forEncryption, byte[] key, byte[] iv)
		{
			var engine = new Gost28147Engine();
			IBlockCipherMode mode;
			switch (Mode)
			{
				case CipherMode.ECB: mode = new EcbBlockCipher(engine); break;
				case CipherMode.CBC: mode = new CbcBlockCipher(engine); break;
				default: throw new CryptographicException("Unsupported cipher mode " + Mode);
			}
			IBufferedCipher cipher;
			switch (Padding)
			{
				case PaddingMode.None: cipher = new BufferedBlockCipher(mode); break;
				case PaddingMode.PKCS7: cipher = new PaddedBufferedBlockCipher(mode, new Pkcs7Padding()); break;
				case PaddingMode.ISO10126: cipher = new PaddedBufferedBlockCipher(mode, new ISO10126d2Padding()); break;
				default: throw new CryptographicException("Unsupported padding " + Padding);
			}
			var parameters = KeyParameters(key, CipherOid);
			cipher.Init(forEncryption, Mode == CipherMode.ECB ? parameters : new ParametersWithIV(parameters, iv));
			return cipher;
		}

		private sealed class CryptoTransform : ICryptoTransform
		{
			private readonly IBufferedCipher cipher;

			public CryptoTransform(IBufferedCipher cipher)
			{
				this.cipher = cipher;
			}

			public int InputBlockSize => 8;
			public int OutputBlockSize => 8;
			public bool CanTransformMultipleBlocks => true;
			public bool CanReuseTransform => false;

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				return cipher.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return cipher.DoFinal(inputBuffer, inputOffset, inputCount);
			}

			public void Dispose()
			{
			}
		}
	}
}
