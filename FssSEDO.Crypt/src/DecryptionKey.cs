using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;
using GostCryptography.Xml;

namespace FssSEDO.Crypt
{
    public static partial class Encryption
    {
        /// <summary>
        /// Only encrypted keys whose key info carries X509 data are tried, and one wrapped for another
        /// recipient is passed over. A later match overwrites an earlier one, and null means none matched.
        /// </summary>
        [SecurityCritical]
        public static SymmetricAlgorithm GetDecryptionKey(EncryptedData encryptedData, X509Certificate2 certificateMy)
        {
            SymmetricAlgorithm key = null;

            foreach (var keyInfoClause in encryptedData.KeyInfo)
            {
                var encryptedKey = (keyInfoClause as KeyInfoEncryptedKey)?.EncryptedKey;
                if (encryptedKey == null)
                    continue;

                foreach (var clause in encryptedKey.KeyInfo)
                {
                    if (clause is KeyInfoX509Data)
                    {
                        using (var privateKey = (GostAsymmetricAlgorithm)certificateMy.GetPrivateKeyAlgorithm())
                        {
                            try
                            {
                                key = GostEncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, privateKey);
                            }
                            catch (CryptographicException)
                            {
                            }
                        }
                    }
                }
            }

            return key;
        }
    }
}
