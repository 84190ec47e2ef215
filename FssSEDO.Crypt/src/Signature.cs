/*
 * Produces and checks GOST XML signatures over the SOAP Body. Sign references the body by its wsu
 * Id and digests it after exclusive canonicalization with the hash that matches the certificate's
 * key. It can attach a power-of-attorney object and points KeyInfo at the BinarySecurityToken.
 * VerifySign checks the same structure with the token's certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography.Base;
using Reference = System.Security.Cryptography.Xml.Reference;
using GostCryptography.Xml;

namespace FssSEDO.Crypt
{
    public static class Signature
    {
        [SecuritySafeCritical]
        public static XmlElement Sign(XmlElement xmlElement, X509Certificate2 certificateMy, string uri, string actor, string mchdId)
        {
            // The custom handler lets #Id references resolve through the wsu-namespaced Id
            // attribute, which a plain Id lookup would miss.
            var signedXml = new GostSignedXml(xmlElement)
                {GetIdElementHandler = new GetIdElementDelegate(GetIdElement)};

            signedXml.SetSigningCertificate(certificateMy);

            // добавим ссылку на сообщение, которое будем подписывать
            var reference = new Reference();
            reference.Uri = "#" + uri;
            // Taken from the certificate's public key, so the digest algorithm follows the key's
            // GOST variant instead of being fixed.
            reference.DigestMethod = GetDigestMethod(certificateMy);

            var xmlDsigExcC14NTransform = new XmlDsigExcC14NTransform();
            reference.AddTransform(xmlDsigExcC14NTransform);

            // A null or empty mchdId adds nothing. Otherwise the reference gets a fixed Id that
            // the authority entry names, which ties the power-of-attorney uuid to this reference.
            if (!string.IsNullOrEmpty(mchdId))
            {
                reference.Id = "Reference_1";
                
                var dataObj = new DataObject();

                var authority = new Authority
                {
                    ReferenceId = reference.Id,
                    PowerOfAttorneyLink = new PowerOfAttorneyLink()
                    {
                        Uuid = mchdId
                    }
                };

                var authorities = new Authorities
                {
                    Authority = new List<Authority>()
                    {
                        authority
                    }
                };

                var @object = new Object
                {
                    Authorities = authorities
                };

                // Only the children of the serialized object element are kept, because DataObject
                // supplies its own ds:Object wrapper. The object is added but not listed in
                // SignedInfo.
                dataObj.Data = @object.GetXml().ChildNodes;
                signedXml.AddObject(dataObj);
            }

            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();

            var tokenReference = xmlElement.OwnerDocument.CreateElement("wsse", "Reference", Namespaces.NsWsse);
            tokenReference.SetAttribute("URI", "#" + actor);
            var securityTokenReference = xmlElement.OwnerDocument.CreateElement("wsse", "SecurityTokenReference", Namespaces.NsWsse);
            securityTokenReference.AppendChild(tokenReference);
            // A throwaway wrapper: KeyInfo.LoadXml reads the children of the element it is given,
            // so only SecurityTokenReference, with its Reference to #actor, ends up inside
            // KeyInfo.
            var keyInfoElement = xmlElement.OwnerDocument.CreateElement("wsse", "SecurityTokenReference2", Namespaces.NsWsse);
            keyInfoElement.AppendChild(securityTokenReference);

            keyInfo.LoadXml(keyInfoElement);

            signedXml.KeyInfo = keyInfo;
            signedXml.SignedInfo.CanonicalizationMethod = xmlDsigExcC14NTransform.Algorithm;
            signedXml.ComputeSignature();
            return signedXml.GetXml();
        }

        /// <summary>
        /// Creates the key's hash algorithm only to read its name, which becomes the digest method;
        /// both objects are disposed at once.
        /// </summary>
        private static string GetDigestMethod(X509Certificate2 certificate)
        {
            using (var gostAsymmetricAlgorithm = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
            using (var hashAlgorithm = gostAsymmetricAlgorithm.CreateHashAlgorithm())
            {
                return hashAlgorithm.AlgorithmName;
            }
        }

        public static bool VerifySign(XmlDocument xmlDocument, bool chainValidation)
        {
            var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("SOAP-ENV", Namespaces.NsEnvelope);
            xmlNamespaceManager.AddNamespace("wsse", Namespaces.NsWsse);

            // Each missing element throws an exception instead of returning false.
            var securityElement = xmlDocument.SelectSingleNode(@"//SOAP-ENV:Envelope/SOAP-ENV:Header/wsse:Security", xmlNamespaceManager);

            if (securityElement == null)
                throw new Exception("Отсутствует элемент 'Security'.");

            var binarySecurityTokenElement = securityElement.SelectSingleNode(@"./wsse:BinarySecurityToken", xmlNamespaceManager);
            if (binarySecurityTokenElement == null)
                throw new Exception("Отсутствует элемент 'BinarySecurityToken'.");

            xmlNamespaceManager.AddNamespace("ds", Namespaces.NsdDs);

            var envelopeSignatureElement = securityElement.SelectSingleNode(@"./ds:Signature", xmlNamespaceManager) as XmlElement;

            if (envelopeSignatureElement == null)
                throw new Exception("Отсутствует элемент 'Signature'.");

            var bodyElement = xmlDocument.SelectSingleNode(@"//SOAP-ENV:Envelope/SOAP-ENV:Body", xmlNamespaceManager) as XmlElement;
            if (bodyElement == null)
                throw new Exception("Отсутствует элемент 'Body'.");

            var certificate = X509CertificateLoader.LoadCertificate(System.Convert.FromBase64String(binarySecurityTokenElement.InnerText));

            var signatureXml = new GostSignedXml(bodyElement)
                {GetIdElementHandler = new GetIdElementDelegate(GetIdElement)};

            signatureXml.LoadXml(envelopeSignatureElement);

            // With chain validation off, any certificate in the token is accepted and only the
            // signature itself is checked. With it on, a failed chain throws an exception instead
            // of returning false.
            if (chainValidation)
            {
                if (!certificate.Verify())
                    throw new Exception("Цепочка не прошла проверку");
            }

            // Returns false when the body digest or the signature value does not match.
            return signatureXml.CheckSignature(certificate.GetPublicKeyAlgorithm());
        }

        private static XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // The id is spliced into an XPath string literal, so a value containing an apostrophe
            // returns null.
            if (idValue != null && idValue.Contains("'"))
                return null;

            XmlNameTable nameTable = new NameTable();
            var nameSpaceManager = new XmlNamespaceManager(nameTable);
            nameSpaceManager.AddNamespace("wsu", Namespaces.NsWsu);

            var elements = document.SelectNodes("//*[@wsu:Id='" + idValue + "' or @wsu:ID='" + idValue + "' or @wsu:ID='" + idValue + "']", nameSpaceManager);

            // Exactly one match is required: zero or duplicate Ids give null, and the reference
            // cannot be resolved. Example: OGRN_123 matches only the Body carrying wsu:Id
            // OGRN_123.
            return (elements.Count == 1) ? (XmlElement)elements.Item(0) : null;
        }
    }
}
