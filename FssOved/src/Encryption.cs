/*
 * Encrypts and decrypts XML with GOST algorithms in the XML Encryption format. Encrypt wraps a
 * GOST 28147 session key with the recipient certificate's public key and encrypts the whole root
 * element with that session key. It then replaces the root with an EncryptedData element that
 * carries the wrapped key and the sender's certificate. Decrypt visits every EncryptedData
 * element, asks GetDecryptionKey to unwrap its key with the caller's private key, and writes the
 * plaintext back in place.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CryptoPro.Sharpei.Xml;
using CryptoPro.Sharpei;
using System.Collections.Generic;

namespace FssOved
{
	public class Encryption
	{
		public static void Encrypt(XmlDocument xmlDocument, X509Certificate2 certificateMy, X509Certificate2 certificateFss)
		{
			// The GOST 28147 key object both encrypts the data and is wrapped for the recipient;
			// it is disposed when Encrypt returns.
			using (Gost28147 symAlg = new Gost28147CryptoServiceProvider())
			{
				byte[] keyEncrypted = null;
				// Wrapping depends on the recipient key type. Gost3410 keys use the default wrap,
				// while Gost3410_2012_256 keys also get a cipher OID and the CryptoProKeyWrap
				// method.
				if (certificateFss.PublicKey.Key is Gost3410)
				{
					keyEncrypted = CPEncryptedXml.EncryptKey(symAlg, certificateFss.PublicKey.Key as Gost3410);
				}
				else
				{
					if (certificateFss.PublicKey.Key is Gost3410_2012_256)
					{
						(symAlg as Gost28147CryptoServiceProvider).CipherOid = "1.2.643.7.1.2.5.1.1";
						keyEncrypted = CPEncryptedXml.EncryptKey(symAlg, certificateFss.PublicKey.Key as Gost3410_2012_256, GostKeyWrapMethod.CryptoProKeyWrap);
					}
				}
				
				// A null value here means the recipient key is neither GOST type, so encryption
				// stops before the document is changed.
				if (keyEncrypted == null)
				{
					throw new Exception("");
				}

				EncryptedXml encryptedXml = new EncryptedXml();
				// Encrypts the root element itself, not only its content, as the Element type declared
				// below says.
				byte[] encryptedXML = encryptedXml.EncryptData(xmlDocument.DocumentElement, symAlg, false);

				var encryptedKey = new EncryptedKey();
				encryptedKey.CipherData = new CipherData(keyEncrypted);
				// The transport URI must name the key type used above, so that the receiver
				// unwraps with the matching algorithm.
				encryptedKey.EncryptionMethod = new EncryptionMethod(certificateFss.PublicKey.Key is Gost3410_2012_256 ? "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001");

				var keyInfoX509Data = new KeyInfoX509Data(certificateMy);
				// The sender certificate goes into the encrypted key's KeyInfo; GetDecryptionKey
				// only unwraps keys whose KeyInfo holds X509 data.
				encryptedKey.KeyInfo.AddClause(keyInfoX509Data);

				var fssEncryptedData = new System.Security.Cryptography.Xml.EncryptedData()
				{
					Type = @"http://www.w3.org/2001/04/xmlenc#Element",
					EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"),
					KeyInfo = new KeyInfo(),
				};

				fssEncryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
				fssEncryptedData.CipherData.CipherValue = encryptedXML;

				// From here on the document root is the EncryptedData element, and the plaintext
				// is no longer in the document.
				EncryptedXml.ReplaceElement(xmlDocument.DocumentElement, fssEncryptedData, false);
			}
		}

		public static void Decrypt(XmlDocument xmlDocument, X509Certificate2 certificateMy)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("enc", Namespaces.NsEnc);

			// The // path finds EncryptedData at any depth, so an encrypted element nested inside
			// a SOAP Body is found too.
			XmlNodeList encryptedDataList = xmlDocument.SelectNodes("//enc:EncryptedData", nsmgr);

			// Bound to the document so that ReplaceData rewrites each encrypted element in place.
			EncryptedXml encryptedXml = new EncryptedXml(xmlDocument);

			if (encryptedDataList != null)
			{
				foreach (var enc in encryptedDataList)
				{
					var encryptedData = enc as XmlElement;
					var encData = new System.Security.Cryptography.Xml.EncryptedData();
					encData.LoadXml(encryptedData);

					using (SymmetricAlgorithm key = GetDecryptionKey(encData, certificateMy))
					{
						if (key == null)
						{
							throw new Exception(@"Ключ для расшифрования сообщения не найден.");
						}

						byte[] decryptedData = encryptedXml.DecryptData(encData, key);

						encryptedXml.ReplaceData(encryptedData, decryptedData);
					}
				}

				
			}
		}

		/// <summary>
		/// Unwraps, with the certificate's private key, each EncryptedKey whose KeyInfo carries
		/// X509 data, and keeps the last result. Returns null if no clause qualifies, and throws if
		/// the private key is neither GOST type. The data's EncryptionMethod algorithm URI is
		/// passed along with the wrapped key bytes.
		/// </summary>
		public static SymmetricAlgorithm GetDecryptionKey(System.Security.Cryptography.Xml.EncryptedData encryptedData, X509Certificate2 certificateMy)
		{
			SymmetricAlgorithm key = null;

			AsymmetricAlgorithm privateKey = certificateMy.PrivateKey;
			IEnumerator keyInfoEnumerator = encryptedData.KeyInfo.GetEnumerator();
			while (keyInfoEnumerator.MoveNext())
			{
				KeyInfoEncryptedKey keyInfoEncryptedKey = keyInfoEnumerator.Current as KeyInfoEncryptedKey;
				if (keyInfoEncryptedKey != null)
				{
					EncryptedKey encryptedKey = keyInfoEncryptedKey.EncryptedKey;
					if (encryptedKey != null)
					{
						IEnumerator encryptedKeyInfoEnumerator = encryptedKey.KeyInfo.GetEnumerator();
						while (encryptedKeyInfoEnumerator.MoveNext())
						{
							if (encryptedKeyInfoEnumerator.Current is KeyInfoX509Data)
							{
								if (privateKey is Gost3410)
								{
									var gost3410 = privateKey as Gost3410;
									key = CPEncryptedXml.DecryptKeyClass(encryptedKey.CipherData.CipherValue, gost3410, encryptedData.EncryptionMethod.KeyAlgorithm);
								}
								else
								{
									if (privateKey is Gost3410_2012_256)
									{
										var gost3410_2012_256 = privateKey as Gost3410_2012_256;
										key = CPEncryptedXml.DecryptKeyClass(encryptedKey.CipherData.CipherValue, gost3410_2012_256, encryptedData.EncryptionMethod.KeyAlgorithm);
									}
									else
									{
										throw new Exception("Неизвестный алгоритм закрытого ключа.");
									}
								}
							}
						}
					}
				}
			}
			return key;
		}
	}
}
