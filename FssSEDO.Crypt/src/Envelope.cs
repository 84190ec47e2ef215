/*
 * Encrypts the document's root with the given certificate through Encryption.Encrypt, then moves
 * whatever root that leaves into a new SOAP Body placed after an empty Header.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace FssSEDO.Crypt
{
    public static class Envelope
    {
        public static void Encrypt(XmlDocument xmlDocument, X509Certificate2 certificateFss)
        {
            Encryption.Encrypt(xmlDocument.DocumentElement, certificateFss);

            //создаем SoapEnvelope
            var envelope = xmlDocument.CreateElement("soapenv", "Envelope", Namespaces.NsEnvelope);
            var header = xmlDocument.CreateElement("soapenv", "Header", Namespaces.NsEnvelope);
            var soapBody = xmlDocument.CreateElement("soapenv", "Body", Namespaces.NsEnvelope);

            // Moving the old root into Body first leaves the document without a root, so the
            // envelope can become its only root.
            soapBody.AppendChild(xmlDocument.DocumentElement);
            envelope.AppendChild(header);
            envelope.AppendChild(soapBody);
            xmlDocument.AppendChild(envelope);
        }
    }
}
