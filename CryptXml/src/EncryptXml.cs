using GostCryptography.Base;
using GostCryptography.Gost_28147_89;
using GostCryptography.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System;
using System.Collections.Generic;

namespace CryptXml {

	public class EncryptXml {

        /// <summary>
        /// Encrypts the whole element with a fresh GOST 28147-89 key, wraps that key for the public
        /// key of certificateFss, and replaces the element in place. certificateFss must carry a
        /// GOST key, or the cast throws InvalidCastException.
        /// </summary>
        public static void Encrypt(XmlElement element, X509Certificate2 certificateMy, X509Certificate2 certificateFss) {
            // 1. Создаем новый экземпляр класса GostEncryptedXml
            var encryptedXml = new GostEncryptedXml();

            // 2. Создаем новый экземпляр класса GostSymmetricAlgorithm, представляющего алгоритм симметричного шифрования на основе ГОСТ 28147-89
            using (var cipherGost = new Gost_28147_89_SymmetricAlgorithm())
            {
                // 3. Шифруем данные переданного элемента
                // Если вам нужно зашифровать только содержимое элемента, а не сам элемент, передайте в качестве третьего аргумента 'true'
                byte[] encryptedData = encryptedXml.EncryptData(element, cipherGost, false);

                // 4. Шифруем симметричный ключ
                // 4.1. Получаем ключ получателя из сертификата
                GostAsymmetricAlgorithm publicKey = (GostAsymmetricAlgorithm)certificateFss.GetPublicKeyAlgorithm();

                //4.2. Выполняем шифрования
                // В следующей строке в качестве первого аргумента укажите симметричный алгоритм
                // в качестве второго - асимметричный(публичный ключ получателя)
                byte[] encryptedKey = GostEncryptedXml.EncryptKey(cipherGost, publicKey);

                // 5. Создаем и инициализируем экземпляр класса EncryptedData
                var encryptedElement = new EncryptedData();
                // 5.1. Устанавливаем Id элемента EncryptedData
                encryptedElement.Id = "EncryptedElement";
                // 5.2. Устанавливаем тип элемента EncryptedData
                // В данном случае это 'http://www.w3.org/2001/04/xmlenc#Element', поскольку мы зашифровали элемент целиком.
                // Если третий параметр метода 'EncryptData' был равен true, в той же строке установите тип как 'http://www.w3.org/2001/04/xmlenc#Content';
                encryptedElement.Type = EncryptedXml.XmlEncElementUrl;
                // 5.3. Устанавливаем алгоритм шифрования, который мы использовали для шифрования данных
                encryptedElement.EncryptionMethod = new EncryptionMethod(cipherGost.AlgorithmName);
                // 5.4. Устанавливаем зашифрованное содержимое элемента
                encryptedElement.CipherData.CipherValue = encryptedData;
                // 5.5. Инициализируем KeyInfo
                encryptedElement.KeyInfo = new KeyInfo();

                // 6. Создаем и инициализируем экземпляр класса EncryptedKey
                var encryptedKeyElement = new EncryptedKey();
                // 6.1. Устанавливаем зашифрованный симметричный ключ
                encryptedKeyElement.CipherData = new CipherData(encryptedKey);
                // 6.2. Устанавливаем алгоритм, который мы использовали для шифрования симметричного ключа
                encryptedKeyElement.EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256");
                // 6.3. Добавляем информацию об открытом ключе отправителя в виде сертификата X509
                var keyInfoX509Data = new KeyInfoX509Data(certificateMy);
                // This EncryptedKey carries the sender's certificate, not the recipient's.
                // EncryptXmlDocument attaches each recipient's own certificate instead.
                encryptedKeyElement.KeyInfo.AddClause(keyInfoX509Data);

                // 8. Добавляем KeyInfoEncryptedKey, который представляет собой EncryptedKey для EncryptedData
                encryptedElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKeyElement));

                // 9. Заменяем переданный element его зашифрованной версией
                GostEncryptedXml.ReplaceElement(element, encryptedElement, false);
            }
        }

        /// <summary>
        /// One symmetric key encrypts the data once, and a separate EncryptedKey is added for every
        /// certificate. element must have a parent node, because that parent is where the result is
        /// looked up after replacement.
        /// </summary>
        public static XmlElement EncryptXmlDocument(XmlElement element, IEnumerable<X509Certificate2> certificates)
        {
            // This is a static setting, so each call changes the provider type for every GOST
            // operation in the process.
            GostCryptography.Config.GostCryptoConfig.ProviderType_2012_512 = GostCryptography.Base.ProviderType.CryptoPro_2012_512;
            // 1. Создаем новый экземпляр класса GostEncryptedXml
            var encryptedXml = new GostEncryptedXml();

            // 2. Создаем и инициализируем экземпляр класса EncryptedData
            var encryptedElement = new EncryptedData();
            // 2.1. Устанавливаем Id элемента EncryptedData
            encryptedElement.Id = "EncryptedElement1";
            // 2.2. Устанавливаем тип элемента EncryptedData            
            encryptedElement.Type = EncryptedXml.XmlEncElementUrl;

            // KeyInfo must exist before the loop adds one clause per recipient.
            encryptedElement.KeyInfo = new KeyInfo();
            // 3. Создаем новый экземпляр класса GostSymmetricAlgorithm, представляющего алгоритм симметричного шифрования на основе ГОСТ 28147-89
            using (var cipherGost = new Gost_28147_89_SymmetricAlgorithm())
            {
                // 2.3. Устанавливаем алгоритм шифрования, который мы использовали для шифрования данных
                encryptedElement.EncryptionMethod = new EncryptionMethod(cipherGost.AlgorithmName);

                // 3. Шифруем данные переданного элемента
                // Если вам нужно зашифровать только содержимое элемента, а не сам элемент, передайте в качестве третьего аргумента 'true'
                byte[] encryptedData = encryptedXml.EncryptData(element, cipherGost, false);

                // An empty sequence still produces EncryptedData, but with no EncryptedKey clause.
                foreach (var certificate in certificates)
                {
                    // 4. Шифруем симметричный ключ
                    // 4.1. Получаем ключ получателя из сертификата
                    GostAsymmetricAlgorithm publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm();

                    //4.2. Выполняем шифрования
                    // В следующей строке в качестве первого аргумента укажите симметричный алгоритм
                    // в качестве второго - асимметричный(публичный ключ получателя)
                    byte[] encryptedKey = GostEncryptedXml.EncryptKey(cipherGost, publicKey);

                    // 6. Создаем и инициализируем экземпляр класса EncryptedKey
                    var encryptedKeyElement = new EncryptedKey();
                    // 6.1. Устанавливаем зашифрованный симметричный ключ
                    encryptedKeyElement.CipherData = new CipherData(encryptedKey);
                    encryptedKeyElement.EncryptionMethod = new EncryptionMethod("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256");
                    
                    // The reference points at the EncryptedData by Id. Keep it in step with the Id
                    // set above and with the lookup on the last line.
                    encryptedKeyElement.AddReference(new DataReference { Uri = "#" + encryptedElement.Id });
                    // Each EncryptedKey names its own recipient's certificate, so a recipient can
                    // tell which clause holds its copy of the key.
                    encryptedKeyElement.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
					
                    // 8. Добавляем KeyInfoEncryptedKey, который представляет собой EncryptedKey для EncryptedData
					encryptedElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKeyElement));
                }
                encryptedElement.CipherData.CipherValue = encryptedData;

            }

            // 9. Заменяем переданный element его зашифрованной версией и возвращаем её
            var parentNode = element.ParentNode;
            GostEncryptedXml.ReplaceElement(element, encryptedElement, false);
            // The Id lookup finds the new element among the parent's children. If a sibling
            // already has the same Id, the first one in document order is returned.
            return (XmlElement)parentNode.SelectSingleNode("*[@Id='" + encryptedElement.Id + "']");
        }
	}
}
