/*
 * Builds a signed SOAP request around the document's current root. Sign moves that root into a
 * Body with a wsu Id derived from the ogrn. It puts the response-encryption certificate and a wsse
 * Security block holding the signer's token into the Header. Only once the envelope is the root
 * does it request the signature, which is then appended to Security. Sign2 opens a
 * password-protected key container to get the signer's certificate, then calls Sign.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Gost_R3410;

namespace FssSEDO.Crypt
{
    public static class Request
    {
        public static void Sign(
            XmlDocument xmlDocument,
            X509Certificate2 certInsurer,
            X509Certificate2 certEncryptResponse,
            string ogrn,
            string mchdId)
        {
            var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("sedo", Namespaces.SedoV1);

            // Example: ogrn 123 gives bodyId OGRN_123 and an actor ending in /123. The actor also
            // serves as the token's wsu Id, which the signature's KeyInfo points to.
            var actor = "http://eln.fss.ru/actor/recipient/" + ogrn;
            var bodyId = "OGRN_" + ogrn;
            var envelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.NsEnvelope);
            envelope.SetAttribute("xmlns:ds", Namespaces.NsdDs);
            envelope.SetAttribute("xmlns:wsse", Namespaces.NsWsse);

            var body = xmlDocument.CreateElement("soapenv", "Body", Namespaces.NsEnvelope);
            body.SetAttribute("xmlns:wsu", Namespaces.NsWsu);
            // The signature references #bodyId, and GetIdElement in Signature finds the body
            // through this namespaced Id attribute.
            body.SetAttribute("Id", Namespaces.NsWsu, bodyId);
            body.AppendChild(xmlDocument.DocumentElement);
            var header = xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);

            // Holds the certificate the response should be encrypted for, as base64 DER, outside
            // the Security block.
            var x509Certificate = xmlDocument.CreateElement("X509Certificate", Namespaces.NsdDs);
            x509Certificate.InnerText = Convert.ToBase64String(certEncryptResponse.Export(X509ContentType.Cert));
            header.AppendChild(x509Certificate);
            
            var security = xmlDocument.CreateElement("wsse", "Security", Namespaces.NsWsse);

            security.SetAttribute("actor", Namespaces.NsEnvelope, actor);

            var binarySecurityToken = xmlDocument.CreateElement("wsse", "BinarySecurityToken", Namespaces.NsWsse);
            binarySecurityToken.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            binarySecurityToken.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            binarySecurityToken.SetAttribute("Id", Namespaces.NsWsu, actor);
            binarySecurityToken.InnerText = Convert.ToBase64String(certInsurer.Export(X509ContentType.Cert));
            security.AppendChild(binarySecurityToken);
            header.AppendChild(security);
            envelope.AppendChild(header);
            envelope.AppendChild(body);
            xmlDocument.AppendChild(envelope);
            
            // Must run after the envelope is appended, because the body is found by searching the
            // whole document for its Id. Appending the signature afterwards leaves the signed Body
            // unchanged.
            var signature = Signature.Sign( xmlDocument.DocumentElement, certInsurer, bodyId, actor, mchdId);
            security.AppendChild(signature);
        }

        public static void Sign2(
            XmlDocument xmlDocument,
            string insurerContainerName,
            string insurerPassword,
            X509Certificate2 certEncryptResponse,
            string ogrn,
            string mchdId)
        {
            using (var secureString = new SecureString())
            {
                var cspParameters = new CspParameters
                {
                    KeyContainerName = insurerContainerName,
                    ProviderType = (int)ProviderType.CryptoPro_2012_512,
                    KeyPassword = secureString
                };

                // Copies the password into the SecureString one character at a time, then freezes
                // it before the provider reads it.
                Array.ForEach(insurerPassword.ToArray(), cspParameters.KeyPassword.AppendChar);
                cspParameters.KeyPassword.MakeReadOnly();

                using (var key = new Gost_R3410_2012_256_AsymmetricAlgorithm(cspParameters))
                {
                    var certInsurer = key.GetCertificate(true);
                    // A container with no linked certificate stops here, since the token and the
                    // digest method both need it.
                    if (certInsurer == null)
                        throw new Exception("Неверный указатель на объект сертификата");

                    Sign(xmlDocument, certInsurer, certEncryptResponse, ogrn, mchdId);
                }
            }
        }
    }
}
