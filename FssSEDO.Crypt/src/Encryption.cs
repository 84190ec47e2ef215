/*
 * Encrypts an XML element for the holder of a certificate and decrypts the XML Encryption
 * EncryptedData elements of a document, using GOST algorithms. Encrypt makes a GOST 28147-89
 * session algorithm, wraps its key with the certificate's public key, encrypts the whole element,
 * and replaces it with an EncryptedData that carries the ciphertext and an EncryptedKey holding
 * the wrapped key and the certificate. Decrypt finds EncryptedData nodes at any depth, resolves a
 * key for each with the given certificate and swaps each in place for its plaintext.
 */
using System;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Gost_28147_89;
using GostCryptography.Gost_R3410;
using GostCryptography.Native;
using GostCryptography.Xml;

namespace FssSEDO.Crypt
{
    public static partial class Encryption
    {
        [SecurityCritical]
        public static void Encrypt(XmlElement element, X509Certificate2 certificateFss)
        {
            using (var symmetricAlgorithm = new Gost_28147_89_SymmetricAlgorithm())
            {
                var handle = symmetricAlgorithm.GetSafeHandle();

                byte[] key = null;

                var publicKey = certificateFss.GetPublicKeyAlgorithm();

                if (publicKey is Gost_R3410_2012_256_AsymmetricAlgorithm)
                {
                    symmetricAlgorithm.CipherOid = "1.2.643.7.1.2.5.1.1";
                }

                // The cast throws if the certificate's key is not a GOST asymmetric algorithm.
                key = GostEncryptedXml.EncryptKey(symmetricAlgorithm, (GostAsymmetricAlgorithm)publicKey);

                if (key == null)
                    throw new Exception();


                var encryptedXml = new GostEncryptedXml();
                var encryptedData = encryptedXml.EncryptData(element, symmetricAlgorithm, false);

                var encryptedKey = new EncryptedKey();
                encryptedKey.CipherData = new CipherData(key);

                encryptedKey.EncryptionMethod = new EncryptionMethod(publicKey is Gost_R3410_2012_256_AsymmetricAlgorithm ? "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001");
                var keyInfoX509Data = new KeyInfoX509Data(certificateFss);
                encryptedKey.KeyInfo.AddClause(keyInfoX509Data);

                var encryptedElement = new EncryptedData()
                {
                    Type = "http://www.w3.org/2001/04/xmlenc#Element",
                    EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"),
                    KeyInfo = new KeyInfo()
                };

                encryptedElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                encryptedElement.CipherData.CipherValue = encryptedData;

                // With false, the whole original element is replaced by the EncryptedData XML.
                EncryptedXml.ReplaceElement(element, encryptedElement, false);
            }
        }

        [SecurityCritical]
        public static void Decrypt(XmlDocument xmlDocument, X509Certificate2 certificateMy)
        {
            var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("enc", Namespaces.NsEnc);

            var xmlNodeList = xmlDocument.SelectNodes(@"//enc:EncryptedData", xmlNamespaceManager);
            // Built on this document, so that ReplaceData edits it in place.
            var encryptedXml = new GostEncryptedXml(xmlDocument);

            if (xmlNodeList != null)
            {
                foreach (XmlNode node in xmlNodeList)
                {
                    var encryptedData = new EncryptedData();
                    if (node is XmlElement element)
                    {

                        encryptedData.LoadXml(element);

                        var decryptionKey = GetDecryptionKey(encryptedData, certificateMy);

                        // A missing key aborts the call, and elements already decrypted stay
                        // replaced.
                        if (decryptionKey == null)
                            throw new Exception("Ключ для расшифрования сообщения не найден.");

                        var decryptedData = encryptedXml.DecryptData(encryptedData, decryptionKey);
                        encryptedXml.ReplaceData(element, decryptedData);
                    }
                }
            }
        }
    }
}
