/*
 * Builds the AES encryptor for request and reply payloads from the app key, using CBC mode with
 * PKCS7 padding.
 */
using galnevex.Services.Encryption;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaMessageEncryption
    {
        public static AESEncryption GetEncryptor(string appKey)
        {
            return new AESEncryption(appKey, CipherMode.CBC, 256, 128, PaddingMode.PKCS7);
        }
    }
}
