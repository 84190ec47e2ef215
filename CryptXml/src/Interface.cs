/*
 * Exposes XML signing and signature checking to native callers through integer handles.
 * CreateObject stores a Client in a shared static list and returns its hash code as the handle.
 * Each later call finds the client by that handle, clears it, does its work and stores either the
 * signed XML in ResultXml or the exception text in Error. The caller reads these back with
 * GetResult or GetError, and releases the client with DeleteObject.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Xml;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using GostCryptography.Config;
using GostCryptography.Gost_R3410;

namespace CryptXml
{
    public class Interface
    {
        /// <summary>
        /// Clients that are currently live, shared by every call; each read or change of the list
        /// happens under a lock on it.
        /// </summary>
        private static readonly List<Client> list = new List<Client>();

        /// <summary>
        /// Scans the whole list and returns null for an unknown handle. If two clients share a hash
        /// code, both match and the last one in the list wins.
        /// </summary>
        public static object HandleToObject(int handle)
        {
            Object obj = null;
            try
            {
                lock (list)
                {
                    foreach (var item in list)
                    {
                        // ReSharper disable once BaseObjectGetHashCodeCallInGetHashCode
                        if (item.GetHashCode() == handle) obj = item;
                    }
                }
            }
            catch (Exception)
            {
            }
            return obj;
        }

        /// <summary>
        /// Only the type name "SignatureXml" creates a client; any other name, or a failure,
        /// returns 0, so 0 means no object.
        /// </summary>
        public static unsafe int CreateObject(char* pTypeObj)
        {
            int handle = 0;
            try
            {
                if (new string(pTypeObj) == "SignatureXml")
                {                   
                    var client = new Client();
                    if (client != null)
                    {
                        lock (list) list.Add(client);
                        // ReSharper disable once BaseObjectGetHashCodeCallInGetHashCode
                        handle = client.GetHashCode();
                    }
                }
            }
            catch (Exception)
            {
            }
            return handle;
        }

        /// <summary>
        /// An unknown handle does nothing. Otherwise the client is taken out of the list, so later
        /// lookups with this handle return null.
        /// </summary>
        public static void DeleteObject(int handle)
        {
            var obj = HandleToObject(handle);
            if (obj == null) return;
            try
            {
                if (obj.GetType() == typeof (Client))
                {
                    lock (list) list.Remove(obj as Client);
                    GC.Collect();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the full error length even when the buffer is smaller, so a caller can first
        /// pass a null buffer to size it. For example, a 300-character error with a 256-character
        /// buffer copies the first 256 characters and returns 300. No terminator is written.
        /// </summary>
        public static int GetError(int handle, IntPtr buffer, int bufferSize)
        {
            var result = 0;
            var obj = HandleToObject(handle);
            if (obj == null) return result;
            try
            {
                if (obj.GetType() == typeof (Client))
                {
                    var client = obj as Client;
                    result = client.Error.Length;
                    if ((buffer != IntPtr.Zero) && (bufferSize > 0))
                    {
                        Marshal.Copy(client.Error.ToCharArray(0, client.Error.Length), 0, buffer, Math.Min(bufferSize, client.Error.Length));
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// bufferSize is in-out: on entry it holds the buffer's capacity in chars, and on exit the
        /// full result length. An unknown handle returns false and leaves both untouched.
        /// </summary>
        public static unsafe bool GetResult(int handle, IntPtr buffer, int* bufferSize)
        {
            var client = HandleToObject(handle) as Client;
            if (client == null)
            {
                return false;
            }
            try
            {
                if (bufferSize == null) throw new Exception("Неверный указатель 'bufferSize'");
                var bufferCapacity = *bufferSize;
                *bufferSize = client.ResultXml.Length;
                // A null buffer only reports the length, and an empty result copies nothing.
                if ((buffer.ToPointer() != null) && ((*bufferSize) > 0))
                {
                    Marshal.Copy(client.ResultXml.ToCharArray(0, client.ResultXml.Length), 0, buffer, Math.Min(bufferCapacity, *bufferSize));
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, becomes the error the caller
                // reads through GetError.
                client.Error = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// certContext is a native certificate context that is wrapped as an X509Certificate2, and
        /// the signature is made with its key.
        /// </summary>
        public static unsafe bool SignXml(int handle, char* xmlFile, IntPtr certContext)
        {
            var client = HandleToObject(handle) as Client;
            if (client == null)
            {
                return false;
            }
            try
            {
                // Clears the client first, so a failure here cannot leave an earlier result
                // readable next to the new error.
                client.Clear();
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(new string(xmlFile));

                var certificate = new X509Certificate2(certContext);
                if (certificate == null) throw new Exception("Неверный указатель на объект сертификата");
                client.ResultXml = SignXmlBase(xmlDocument, certificate);
            }
            catch (Exception ex)
            {
                client.Error = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Signs with the certificate read from a named key container, after opening the container
        /// with the given password.
        /// </summary>
        public static unsafe bool SignXml2(int handle, char* xmlFile, char* pchContainerName, char* pchPassword)
        {
            var client = HandleToObject(handle) as Client;
            if (client == null)
            {
                return false;
            }
            try
            {
                client.Clear();
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(new string(xmlFile));

                var containerName = new string(pchContainerName);
                // An empty container name is rejected before any key is opened.
                if (containerName.Any() == false) throw new Exception("Неверный параметр. Пустая строка имени котейнера");
                var password = new string(pchPassword);

                using (var secureString = new SecureString())
                {
                    var cspParametrs = new CspParameters
                    {
                        KeyContainerName = containerName,
                        ProviderType = (int)ProviderType.CryptoPro_2012_512,
                        KeyPassword = secureString
                    };
                    // Copies the password into the SecureString one character at a time, then
                    // makes the string read-only before it is used to open the key.
                    Array.ForEach(password.ToArray(), cspParametrs.KeyPassword.AppendChar);

                    cspParametrs.KeyPassword.MakeReadOnly();
                    var certificate = X509CertificateHelper.GetCertificate(new Gost_R3410_2012_256_AsymmetricAlgorithm(cspParametrs), true);
                    if (certificate == null) throw new Exception("Отсутсвует сертификат в контейнере");
                    client.ResultXml = SignXmlBase(xmlDocument, certificate);
                }
            }
            catch (Exception ex)
            {
                client.Error = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Changes the given document in place: the signature element is appended as the last child
        /// of the root, and the whole document is then serialized.
        /// </summary>
        private static string SignXmlBase(XmlDocument xmlDocument, X509Certificate2 certificate)
        {
            var signatureXml = SignatureXml.Sign(xmlDocument, certificate);
            // Добавление элемента ds:Signature в конец документа
            xmlDocument.DocumentElement.AppendChild(signatureXml);
            using (var memoryStream = new MemoryStream())
            using (var xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                xmlDocument.Save(xmlWriter);
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// The return value only says whether the check ran. The verdict goes through result, and
        /// on failure *result is not written.
        /// </summary>
        public static unsafe bool VerifySignXml(int handle, char* xmlFile, IntPtr certContext, bool* result)
        {
            var client = HandleToObject(handle) as Client;
            if (client == null)
            {
                return false;
            }
            try
            {
                client.Clear();
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(new string(xmlFile));

                var certificate = new X509Certificate2(certContext);
                if (certificate == null) throw new Exception("Неверный указатель на объект сертификата");
                if (SignatureXml.VerifySign(xmlDocument, true, certificate))
                {
                    *result = true;
                }
                else
                {
                    *result = false;
                }
            }
            catch (Exception ex)
            {
                client.Error = ex.ToString();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds the outcome of the last operation on one handle; both strings start empty and Clear
    /// resets them.
    /// </summary>
    public class Client
    {
        public void Clear()
        {
            Error = "";
            ResultXml = "";
        }

        public string Error = "";
        public string ResultXml = "";
    }
}
