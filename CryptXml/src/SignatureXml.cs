using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Xml;

namespace CryptXml
{
	public class SignatureXml
	{
		/// <summary>
		/// Builds an enveloped signature over the whole document and returns the Signature element.
		/// It is not inserted into xmlDocument, so the caller must append it.
		/// </summary>
		public static XmlElement Sign(XmlDocument xmlDocument, X509Certificate2 certificate)
		{
			// Создание подписи XML
			var signedXml = new GostSignedXml(xmlDocument);
			// Установка сертификата создания Подписи
			signedXml.SetSigningCertificate(certificate);
			// Создание ссылки на данные, которые будут подписаны
			var reference = new Reference
			{
				// Ссылка на данные, которые будут подписаны (пустая строка - весь документ целиком)
				Uri = "",
				// Добавление алгоритма хэширования
				DigestMethod = GetDigestMethod(certificate)
			};
			// Добавление преобразования
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			//Добавление канонизации
			var xmlDsigExcC14NTransform = new XmlDsigExcC14NTransform();
			// The same instance supplies the SignedInfo canonicalization method below. This keeps
			// the reference and SignedInfo on the same exclusive C14N algorithm.
			reference.AddTransform(xmlDsigExcC14NTransform);
			// Добавление ссылки в подпись
			signedXml.AddReference(reference);

			// Создание информации о сертификате открытого ключа, необходимой для проверки подписи
			var keyInfo = new KeyInfo();
			// Вкладка сертификат
			keyInfo.AddClause(new KeyInfoX509Data(certificate, X509IncludeOption.EndCertOnly));
			// EndCertOnly embeds only the signer certificate and no chain. VerifySign reads this
			// embedded certificate back.
			signedXml.KeyInfo = keyInfo;
			// Установка канонизации, которая будет использоваться при подписи
			signedXml.SignedInfo.CanonicalizationMethod = xmlDsigExcC14NTransform.Algorithm;
			// Вычисление подписи
			signedXml.ComputeSignature();
			// Получение построенного XML представления Подписи
			return signedXml.GetXml();
		}

		/// <summary>
		/// The digest algorithm is taken from the certificate's own key, so the hash matches the
		/// signing key. Only the name outlives the using block.
		/// </summary>
		private static string GetDigestMethod(X509Certificate2 certificate)
		{
			using (var publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
			using (var hashAlgorithm = publicKey.CreateHashAlgorithm())
			{
				return hashAlgorithm.AlgorithmName;
			}
		}

		/// <summary>
		/// Checks only the first ds:Signature in the document. It throws if that element or an
		/// X509Certificate inside it is missing. Chain validation always uses the embedded
		/// certificate, even when signerCertificate is given. The true argument to CheckSignature
		/// checks the signature only and skips certificate validity.
		/// </summary>
		public static bool VerifySign(XmlDocument xmlDocument, bool chainValidation, X509Certificate2 signerCertificate = null)
		{
			// Создание Xml менеджера имен. Необходимо для поиска узла ds:Signature и X509Certificate
			var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
			xmlNamespaceManager.AddNamespace("ds", Namespaces.XmlDSig);
			// Ищем узел XML документа - Signature
			var signature = xmlDocument.SelectSingleNode("//ds:Signature", xmlNamespaceManager) as XmlElement;

			if (signature == null) throw new Exception("Отсутствует элемент 'Signature'.");
			// Ищем узел X509Certificate в Signature
			var x509 = signature.SelectSingleNode(".//ds:X509Certificate", xmlNamespaceManager) as XmlElement;
			if (x509 == null) throw new Exception("Отсутствует элемент 'X509Certificate'.");
			// Получаем сертификат
			var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x509.InnerText));

			// Создание подписи XML
			var signedXml = new GostSignedXml(xmlDocument) {GetIdElementHandler = GetIdElement};

			// Загрузка подписи XML
			signedXml.LoadXml(signature);

			// Проверка цепочки CA сертификата можно выключить когда используются сертификаты являющиеся корневыми на данной машине
			if (chainValidation && !certificate.Verify()) throw new Exception("Цепочка не прошла проверку");

			// Проверка подписи ключом переданного сертификата подписанта, если он есть, иначе - полученного. true - подпись верна, false - нет
			return signedXml.CheckSignature(signerCertificate ?? certificate, true);
		}

		/// <summary>
		/// Resolves a reference Id against attributes named Id, ID or id, in any namespace. It
		/// returns null when two different elements share the value, so the reference fails instead
		/// of picking one.
		/// </summary>
		private static XmlElement GetIdElement(XmlDocument xmlDocument, string idValue)
		{
			XmlElement found = null;
			foreach (XmlNode node in xmlDocument.SelectNodes("//*"))
			{
				var element = node as XmlElement;
				if (element == null) continue;
				foreach (XmlAttribute attribute in element.Attributes)
				{
					// LocalName ignores the prefix, so a namespaced id attribute also matches.
					if ((attribute.LocalName == "Id" || attribute.LocalName == "ID" || attribute.LocalName == "id") && attribute.Value == idValue)
					{
						// Элемент с таким идентификатором должен быть единственным
						if (found != null && found != element) return null;
						found = element;
					}
				}
			}
			return found;
		}
	}
}
