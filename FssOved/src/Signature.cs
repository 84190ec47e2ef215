/*
 * Signs a SOAP Body with a GOST key and checks such signatures on received messages. Sign builds
 * one reference to the element with the given Id. It digests that element with the hash algorithm
 * the certificate's key creates, canonicalizes with exclusive C14N, and returns the ds:Signature
 * element for the caller to place. VerifySign takes the certificate from the message's own token,
 * optionally checks its chain, and then checks the signature with that certificate's public key.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Xml;

namespace FssOved
{
	/// <summary>
	/// GOST signature of the SOAP Body, referenced through the Body's plain Id attribute.
	/// </summary>
	public class Signature
	{
		public static XmlElement Sign(XmlElement xmlElement, X509Certificate2 certificateMy, string uri)
		{
			var signedXml = new GostSignedXml(xmlElement);
			signedXml.SetSigningCertificate(certificateMy);

			var reference = new Reference();
			reference.Uri = "#" + uri;
			// The digest URI is the AlgorithmName of a hash object made from the certificate's
			// public key, so it follows the key's GOST variant.
			reference.DigestMethod = GetDigestMethod(certificateMy);

			var xmlDsigExcC14NTransform = new XmlDsigExcC14NTransform();
			reference.AddTransform(xmlDsigExcC14NTransform);
			signedXml.AddReference(reference);

			signedXml.SignedInfo.CanonicalizationMethod = xmlDsigExcC14NTransform.Algorithm;
			signedXml.ComputeSignature();
			return signedXml.GetXml();
		}

		private static string GetDigestMethod(X509Certificate2 certificate)
		{
			// A key that is not a GostAsymmetricAlgorithm fails this cast with
			// InvalidCastException.
			using (var gostAsymmetricAlgorithm = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
			using (var hashAlgorithm = gostAsymmetricAlgorithm.CreateHashAlgorithm())
			{
				return hashAlgorithm.AlgorithmName;
			}
		}

		/// <summary>
		/// The signer's certificate is read from wsse:BinarySecurityToken in the Security header.
		/// </summary>
		public static bool VerifySign(XmlDocument xmlDocument, bool chainValidation)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("SOAP-ENV", SoapEnvelope.Namespaces.Envelope);
			nsmgr.AddNamespace("wsse", SoapSecurity.Namespaces.Wsse);
			nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

			var security = xmlDocument.SelectSingleNode("//SOAP-ENV:Envelope/SOAP-ENV:Header/wsse:Security", nsmgr);
			if (security == null)
			{
				throw new Exception("Отсутствует элемент 'Security'.");
			}

			var binarySecurityToken = security.SelectSingleNode("./wsse:BinarySecurityToken", nsmgr);
			if (binarySecurityToken == null)
			{
				throw new Exception("Отсутствует элемент 'BinarySecurityToken'.");
			}

			var signature = security.SelectSingleNode("./ds:Signature", nsmgr) as XmlElement;
			if (signature == null)
			{
				throw new Exception("Отсутствует элемент 'Signature'.");
			}

			var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(binarySecurityToken.InnerText));

			var signedXml = new GostSignedXml(xmlDocument);
			signedXml.LoadXml(signature);

			// A failed chain throws rather than returning false, so false means only that the
			// signature does not match.
			if (chainValidation && !certificate.Verify())
			{
				throw new Exception("Цепочка не прошла проверку");
			}

			return signedXml.CheckSignature(certificate.GetPublicKeyAlgorithm());
		}
	}
}
