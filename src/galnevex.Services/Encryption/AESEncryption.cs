/*
 * Turns text into base64 messages and back with one AES key fixed at construction. Every Encrypt
 * and Decrypt call builds a fresh Aes through Criar from the stored key, mode, block size and
 * padding, and disposes it at the end, so calls share nothing but those settings. Decrypt<T> puts
 * JSON deserialization on top of Decrypt, so it needs the same key text and settings as the
 * instance that encrypted.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace galnevex.Services.Encryption
{
    /// <summary>AES of text with a shared key: the key is the SHA-256 of the key text (cut to the key size); each message is
    /// base64 of a random IV followed by the ciphertext of the UTF-8 text.</summary>
    public class AESEncryption
    {
        private readonly byte[] _key;
        private readonly CipherMode _mode;
        private readonly int _blockSize;
        private readonly PaddingMode _padding;

        public AESEncryption(string key, CipherMode mode, int keySize = 256, int blockSize = 128, PaddingMode padding = PaddingMode.PKCS7)
        {
            using (var sha = SHA256.Create())
            {
                // keySize / 8 must not exceed the 32 bytes of the hash, or Array.Copy throws; 128
                // keeps the first 16 hash bytes and 192 the first 24.
                _key = new byte[keySize / 8];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? "")), _key, _key.Length);
            }
            _mode = mode;
            _blockSize = blockSize;
            _padding = padding;
        }

        public string Encrypt(string text)
        {
            using (var aes = Criar())
            {
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    // Null text is encrypted as empty, so it decrypts to "" rather than null.
                    var dados = Encoding.UTF8.GetBytes(text ?? "");
                    var cifra = encryptor.TransformFinalBlock(dados, 0, dados.Length);
                    // Example: "abc" is 3 bytes, and PKCS7 pads it to one 16-byte block, so the
                    // message is 16 IV bytes plus 16 cipher bytes, which is 32 bytes or 44 base64
                    // characters.
                    var mensagem = new byte[aes.IV.Length + cifra.Length];
                    aes.IV.CopyTo(mensagem, 0);
                    cifra.CopyTo(mensagem, aes.IV.Length);
                    return Convert.ToBase64String(mensagem);
                }
            }
        }

        public string Decrypt(string message)
        {
            using (var aes = Criar())
            {
                var mensagem = Convert.FromBase64String(message);
                // The IV length comes from the block size, which matches what Encrypt put in
                // front; a message shorter than that makes Array.Copy throw.
                var iv = new byte[_blockSize / 8];
                Array.Copy(mensagem, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(mensagem, iv.Length, mensagem.Length - iv.Length));
                }
            }
        }

        /// <summary>The decrypted JSON as T.</summary>
        public T Decrypt<T>(string message)
        {
            return JsonConvert.DeserializeObject<T>(Decrypt(message));
        }

        private Aes Criar()
        {
            var aes = Aes.Create();
            aes.KeySize = _key.Length * 8;
            aes.BlockSize = _blockSize;
            aes.Mode = _mode;
            aes.Padding = _padding;
            aes.Key = _key;
            return aes;
        }
    }
}
