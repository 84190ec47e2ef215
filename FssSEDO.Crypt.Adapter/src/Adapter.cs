/*
 * Exposes a flat, handle-based static API so that native callers can sign and encrypt XML
 * documents. CreateObject("Client") adds a ClientEx to a shared static list and returns its hash
 * code as the handle. Every later entry point resolves that handle with HandleToObject under a
 * lock on the same list. Sign, Sign2 and Encrypt clear the client, parse the XML passed as a
 * null-terminated UTF-16 string, call Request or Envelope, and store the resulting OuterXml in
 * ResultXml. On failure they store the exception text in Error and return false, which the caller
 * then reads back through GetResult or GetError before freeing the handle with DeleteObject.
 */
namespace FssSEDO.Crypt.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.Security.Cryptography.X509Certificates;
    using System.Linq;

    /// <summary>
    /// Мидлварь- адаптер для С++
    /// </summary>
    public class Adapter
    {
        #region -- Данные --
        /// <summary>
        /// Коллекция объектов-клиентов
        /// </summary>
        static readonly List<ClientEx> clients = new List<ClientEx>();
        #endregion -- Данные --

        #region -- Подпрограммы --
        /// <summary>
        /// По хендлу возвращает ссылку на объект
        /// </summary>
        /// <param name="handle">хендл</param>
        /// <returns>ссылка на объект</returns>
        public static object HandleToObject(Int32 handle)
        {
            // Stays null when no client matches or when the lookup throws, because the exception
            // is swallowed.
            object obj = null;

            try
            {
                lock (clients)
                {
                    // The loop has no break, so if several clients share a hash code, the last
                    // match in list order is returned.
                    foreach (ClientEx client in clients)
                    {
                        if (client.GetHashCode() == handle)
                        {
                            obj = client;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return obj; // возвращаем ссылку на объект
        }

        /// <summary>
        /// создает объект определенного типа
        /// </summary>
        /// <param name="pTypeObj">тип объекта</param>
        /// <returns>хендл создаваемого объекта</returns>
        public static unsafe Int32 CreateObject(
            char* pTypeObj)
        {
            // Stays 0 when the type string is not exactly "Client" (ordinal, case-sensitive
            // comparison) or when construction throws.
            Int32 handle = 0;

            // определяем тип создаваемого объекта
            try
            {
                // Reads characters up to the first null char, so pTypeObj must be a
                // null-terminated UTF-16 string; a null pointer gives an empty string and no
                // object.
                String strTypeObj = new String(pTypeObj);
                if (strTypeObj == "Client")
                {
                    ClientEx client = new ClientEx();
                    if (client != null)
                    {
                        // The list is static state shared by every entry point, so each access
                        // takes the same lock.
                        lock (clients) clients.Add(client);

                        // HandleToObject later matches this hash code to find the client again.
                        handle = client.GetHashCode();
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return handle;
        }

        /// <summary>
        /// Удаление объекта
        /// </summary>
        /// <param name="handle">хендл объекта</param>
        public static void DeleteObject(Int32 handle)
        {
            object obj = HandleToObject(handle);
            if (obj != null)
            {
                try
                {
                    if (obj.GetType() == typeof(ClientEx))
                    {
                        // After removal the handle no longer resolves, so later calls with it
                        // return false or 0.
                        lock (clients) clients.Remove(obj as ClientEx);

                        // сборка мусора
                        GC.Collect();
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Возвращает параметры ошибки в случае ошибки в предыдущей функции
        /// </summary>
        /// <param name="handle">хендл объекта</param>
        /// <param name="buffer">буфер в который копируются параметры ошибки</param>
        /// <param name="bufferSize">размер буфера</param>
        /// <returns>длина строки ошибки или 0</returns>
        public static Int32 GetError(
            Int32 handle,
            IntPtr buffer,
            Int32 bufferSize)
        {
            // The full error length is returned even when the buffer is smaller, so the caller can
            // pass a zero buffer to learn the size and then call again; for example, a 120-char
            // error with bufferSize 50 copies 50 chars and returns 120.
            Int32 errorSize = 0;

            object obj = HandleToObject(handle);
            if (obj != null)
            {
                try
                {
                    if (obj.GetType() == typeof(ClientEx))
                    {
                        ClientEx client = (obj as ClientEx);

                        errorSize = client.Error.Length;

                        if ((buffer != IntPtr.Zero) && (bufferSize > 0))
                        {
                            // Copies UTF-16 chars, so bufferSize counts chars, not bytes, and no
                            // terminating null is written.
                            Marshal.Copy(client.Error.ToCharArray(), 0, buffer, Math.Min(bufferSize, errorSize));
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            return errorSize;
        }

        /// <summary>
        /// Проверяет наличие клиента с заданным хендлом
        /// </summary>
        /// <param name="handle">хендл объекта</param>
        /// <returns>результат выполнения функции true/false</returns>
        public static bool InitClient(Int32 handle)
        {
            // Only checks that the handle resolves to a ClientEx; nothing is initialised.
            ClientEx client = HandleToObject(handle) as ClientEx;
            if (client == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The insurer's certificate is given as a native certificate context; the signing itself
        /// is delegated to Request.Sign.
        /// </summary>
        public static unsafe bool Sign(
            Int32 handle,
            char* pXmlFile,
            IntPtr certInsurerContext,
            IntPtr certEncryptResponseContext,
            char* chOgrn,
            char* pchMchdId)
        {
            // Получение сеанса - сеанс должен был быть открыт
            ClientEx client = HandleToObject(handle) as ClientEx;
            if (client == null)
            {
                return false;
            }

            try
            {
                // Resets Error and ResultXml, so a failed call leaves ResultXml empty and an error
                // from an earlier call is not reported again.
                client.Clear();

                // Проверка входных параметров
                if (pXmlFile == null)
                {
                    throw new System.Exception("Неверный указатель 'pXmlFile'");
                }

                // Подготовка входных параметров
                XmlDocument doc = new XmlDocument();

                // Malformed XML throws here and is caught below, which puts the message into
                // Error.
                doc.LoadXml(new String(pXmlFile));

                var certInsurer = new X509Certificate2(certInsurerContext);
                if (certInsurer == null)
                {
                    new System.Exception("Неверный указатель на объект сертификата");
                }
                var certEncryptResponse = new X509Certificate2(certEncryptResponseContext);
                if (certEncryptResponse == null)
                {
                    new System.Exception("Неверный указатель на объект сертификата");
                }

                // chOgrn and pchMchdId are read as null-terminated strings; a null pointer becomes
                // an empty string rather than an error.
                Request.Sign(doc, certInsurer, certEncryptResponse, new String(chOgrn), new String(pchMchdId));

                // The document is serialised after Request.Sign has run, so GetResult returns its
                // state at that point.
                client.ResultXml = doc.OuterXml;
            }
            catch (System.Exception exc)
            {
                // ToString() includes the exception type, message and stack trace, and this text
                // is what GetError hands back.
                client.Error = exc.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Differs from Sign only in how the insurer key is given: a container name and a password
        /// instead of a certificate context.
        /// </summary>
        public static unsafe bool Sign2(
            Int32 handle,
            char* pXmlFile,
            char* pchInsurerContainerName,
            char* pchInsurerPassword,
            IntPtr certEncryptResponseContext,
            char* chOgrn,
            char* pchMchdId)
        {
            // Получение сеанса - сеанс должен был быть открыт
            ClientEx client = HandleToObject(handle) as ClientEx;
            if (client == null)
            {
                return false;
            }

            try
            {
                client.Clear();

                if (pXmlFile == null)
                {
                    throw new System.Exception("Неверный указатель 'pXmlFile'");
                }

                XmlDocument doc = new XmlDocument();

                doc.LoadXml(new String(pXmlFile));

                var insurerContainerName = new String(pchInsurerContainerName);
                // Any() on a string checks for at least one char, so both an empty name and a null
                // pointer are rejected; an empty password is passed through.
                if (!insurerContainerName.Any())
                {
                    throw new System.Exception("Неверный параметр. Пустая строка имени котейнера");
                }
                var insurerPassword = new String(pchInsurerPassword);
                var certEncryptResponse = new X509Certificate2(certEncryptResponseContext);
                if (certEncryptResponse == null)
                {
                    new System.Exception("Неверный указатель на объект сертификата");
                }

                Request.Sign2(doc, insurerContainerName, insurerPassword, certEncryptResponse, 
                    new String(chOgrn), new String(pchMchdId));

                client.ResultXml = doc.OuterXml;
            }
            catch (System.Exception exc)
            {
                client.Error = exc.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypts the XML for the certificate given as a native context, with the same clear,
        /// parse, store and error flow as Sign.
        /// </summary>
        public static unsafe bool Encrypt(
            Int32 handle,
            char* pXmlFile,
            IntPtr pCertFss)
        {
            // Получение сеанса - сеанс должен был быть открыт
            ClientEx client = HandleToObject(handle) as ClientEx;
            if (client == null)
            {
                return false;
            }

            try
            {
                client.Clear();

                // Проверка входных параметров
                if (pXmlFile == null)
                {
                    throw new System.Exception("Неверный указатель 'pXmlFile'");
                }

                // Подготовка входных параметров
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(new String(pXmlFile));

                var cert = new X509Certificate2(pCertFss);
                if (cert == null)
                {
                    new System.Exception("Неверный указатель на объект сертификата");
                }

                Envelope.Encrypt(doc, cert);

                client.ResultXml = doc.OuterXml;
            }
            catch (System.Exception exc)
            {
                client.Error = exc.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does not call Clear, so ResultXml from the last Sign, Sign2 or Encrypt can be read
        /// repeatedly.
        /// </summary>
        public static unsafe bool GetResult(
            Int32 handle,
            IntPtr buffer,
            Int32* bufferSize)
        {
            // Получение сеанса - сеанс должен был быть открыт
            ClientEx client = HandleToObject(handle) as ClientEx;
            if (client == null)
            {
                return false;
            }

            try
            {
                // Проверка параметров
                if (bufferSize == null)
                {
                    throw new System.Exception("Неверный указатель 'bufferSize'");
                }

                // bufferSize is in/out: on entry it is the capacity in chars, on exit the full
                // ResultXml length; a capacity of 0 returns only the length, for a sizing call.
                Int32 bufferCapacity = *bufferSize;

                *bufferSize = client.ResultXml.Length;

                // An empty result copies nothing but still returns true with a length of 0.
                if ((buffer != IntPtr.Zero) && (bufferCapacity > 0) && (*bufferSize > 0))
                {
                    // A buffer shorter than the result gets a truncated copy with no terminating
                    // null; the caller detects truncation by comparing the returned length with
                    // its capacity.
                    Marshal.Copy(client.ResultXml.ToCharArray(), 0, buffer, Math.Min(bufferCapacity, *bufferSize));
                }
            }
            catch (System.Exception exc)
            {
                // A failure here overwrites Error but leaves ResultXml intact, because no Clear
                // was done.
                client.Error = exc.ToString();
                return false;
            }

            return true;
        }
        #endregion -- Подпрограммы --
    }
}
