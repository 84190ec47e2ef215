// Stand-in for the GostCryptography library: the session key transport that CryptoPro uses, written
// from the RFCs: VKO GOST R 34.10-2012 (RFC 7836), CryptoPro key wrap (RFC 4357) and the
// GostR3410-KeyTransport structure (RFC 4490).
using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using GostCryptography.Gost_28147_89;
using GostCryptography.Gost_R3410;

namespace GostCryptography.Xml
{
	internal static class KeyTransport
	{
		public static byte[] Wrap(byte[] sessionKey, string cipherOid, ECPublicKeyParameters recipient)
		{
			var random = new SecureRandom();
			var generator = new ECKeyPairGenerator();
			generator.Init(new ECKeyGenerationParameters(recipient.Parameters, random));
			var ephemeral = generator.GenerateKeyPair();
			var ukm = SecureRandom.GetNextBytes(random, 8);

			var kek = Diversify(Agree((ECPrivateKeyParameters)ephemeral.Private, recipient, ukm), ukm, cipherOid);
			var encryptedKey = Ecb(true, kek, cipherOid, sessionKey);
			var mac = Mac(kek, cipherOid, ukm, sessionKey);

			var transportParameters = new DerSequence(
				new DerObjectIdentifier(cipherOid),
				new DerTaggedObject(false, 0, EncodePublicKey((ECPublicKeyParameters)ephemeral.Public, recipient)),
				new DerOctetString(ukm));
			return new DerSequence(
				new DerSequence(new DerOctetString(encryptedKey), new DerOctetString(mac)),
				new DerTaggedObject(false, 0, transportParameters)).GetEncoded();
		}

		public static Gost_28147_89_SymmetricAlgorithm Unwrap(byte[] keyData, ECPrivateKeyParameters privateKey)
		{
			var keyTransport = Asn1Sequence.GetInstance(keyData);
			var sessionEncryptedKey = Asn1Sequence.GetInstance(keyTransport[0]);
			var transportParameters = Asn1Sequence.GetInstance((Asn1TaggedObject)keyTransport[1], false);
			var cipherOid = DerObjectIdentifier.GetInstance(transportParameters[0]).Id;
			var ephemeral = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(
				SubjectPublicKeyInfo.GetInstance((Asn1TaggedObject)transportParameters[1], false));
			var ukm = Asn1OctetString.GetInstance(transportParameters[2]).GetOctets();

			var kek = Diversify(Agree(privateKey, ephemeral, ukm), ukm, cipherOid);
			var sessionKey = Ecb(false, kek, cipherOid, Asn1OctetString.GetInstance(sessionEncryptedKey[0]).GetOctets());
			var mac = Asn1OctetString.GetInstance(sessionEncryptedKey[sessionEncryptedKey.Count - 1]).GetOctets();
			if (!Mac(kek, cipherOid, ukm, sessionKey).SequenceEqual(mac))
				throw new CryptographicException("Ошибка имитовставки: ключ зашифрован не для этого закрытого ключа.");
			return new Gost_28147_89_SymmetricAlgorithm { CipherOid = cipherOid, Key = sessionKey };
		}

		// VKO GOST R 34.10-2012 with GOST R 34.11-2012 (256), RFC 7836 section 4.3.1.
		private static byte[] Agree(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey, byte[] ukm)
		{
			var agreement = new ECVkoAgreement(new Gost3411_2012_256Digest());
			agreement.Init(new ParametersWithUkm(privateKey, ukm));
			var kek = new byte[agreement.AgreementSize];
			agreement.CalculateAgreement(publicKey, kek, 0);
			return kek;
		}

		// CryptoPro KEK diversification, RFC 4357 section 6.5.
		private static byte[] Diversify(byte[] kek, byte[] ukm, string cipherOid)
		{
			var key = (byte[])kek.Clone();
			for (var i = 0; i < 8; i++)
			{
				uint s1 = 0, s2 = 0;
				for (var j = 0; j < 8; j++)
				{
					var k = BitConverter.ToUInt32(key, j * 4);
					if ((ukm[i] >> j & 1) == 1) s1 += k; else s2 += k;
				}
				var iv = BitConverter.GetBytes(s1).Concat(BitConverter.GetBytes(s2)).ToArray();
				var cfb = new CfbBlockCipher(new Gost28147Engine(), 64);
				cfb.Init(true, new ParametersWithIV(Gost_28147_89_SymmetricAlgorithm.KeyParameters(key, cipherOid), iv));
				var next = new byte[32];
				for (var block = 0; block < 32; block += 8)
					cfb.ProcessBlock(key, block, next, block);
				key = next;
			}
			return key;
		}

		private static byte[] Ecb(bool forEncryption, byte[] key, string cipherOid, byte[] data)
		{
			var engine = new Gost28147Engine();
			engine.Init(forEncryption, Gost_28147_89_SymmetricAlgorithm.KeyParameters(key, cipherOid));
			var result = new byte[data.Length];
			for (var block = 0; block < data.Length; block += 8)
				engine.ProcessBlock(data, block, result, block);
			return result;
		}

		// gost28147IMIT with the UKM as its IV, RFC 4357 section 6.3.
		private static byte[] Mac(byte[] key, string cipherOid, byte[] ukm, byte[] data)
		{
			var mac = new Gost28147Mac();
			// BouncyCastle takes the S-box and the IV in two steps; the second keeps the S-box.
			mac.Init(new ParametersWithSBox(null, Gost_28147_89_SymmetricAlgorithm.SBox(cipherOid)));
			mac.Init(new ParametersWithIV(new KeyParameter(key), ukm));
			mac.BlockUpdate(data, 0, data.Length);
			var result = new byte[mac.GetMacSize()];
			mac.DoFinal(result, 0);
			return result;
		}

		// A SubjectPublicKeyInfo of a GOST R 34.10-2012 (256) key: X and Y little-endian (RFC 4491).
		private static SubjectPublicKeyInfo EncodePublicKey(ECPublicKeyParameters key, ECPublicKeyParameters recipient)
		{
			var point = key.Q.Normalize();
			var raw = point.AffineXCoord.GetEncoded().Reverse().Concat(point.AffineYCoord.GetEncoded().Reverse()).ToArray();
			var gostParameters = (ECGost3410Parameters)recipient.Parameters;
			return new SubjectPublicKeyInfo(
				new AlgorithmIdentifier(new DerObjectIdentifier(Gost_R3410_2012_256_AsymmetricAlgorithm.KeyAlgorithmOid),
					new Gost3410PublicKeyAlgParameters(gostParameters.PublicKeyParamSet, gostParameters.DigestParamSet)),
				new DerOctetString(raw));
		}
	}
}
