/*
 * Encrypts and decrypts text with AES, using a key made from the SHA-256 hash of a password
 * string, so every key is 32 bytes and AES-256 is used. Encryption writes a fresh random 16-byte
 * IV, then the ciphertext, and returns all of it as Base64. Decryption splits the first 16 bytes
 * off again as the IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EnDy
{
    /// <summary>
    /// رمزنگاری متن با کلید (AES، بردار آغازین تصادفی در ابتدای خروجی Base64)
    /// </summary>
    public static class Encrypt_CLS
    {
        public static string Encrypt_Text(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyBytes(key);
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    // The CryptoStream must be disposed before ms.ToArray so the final padded
                    // block is written; reading earlier would return truncated ciphertext.
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // A null text is encrypted as an empty string.
                        byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt_Text(string text, string key)
        {
            // Not caught: input that is not Base64 throws FormatException, input under 16 bytes
            // fails in Array.Copy, and a wrong key normally fails at padding.
            byte[] all = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyBytes(key);
                byte[] iv = new byte[16];
                Array.Copy(all, iv, 16);
                aes.IV = iv;
                using (var ms = new MemoryStream(all, 16, all.Length - 16))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(cs, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        static byte[] KeyBytes(string key)
        {
            // A null key is hashed as an empty string.
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
        }
    }
}
