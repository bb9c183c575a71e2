/*
 * Encrypts and decrypts strings with AES, deriving both key and IV from one fixed passphrase and
 * salt through PBKDF2 (Rfc2898DeriveBytes, 10,000 iterations). Every call therefore derives
 * identical values, and DecryptString reverses EncryptString only while both derive them the same
 * way. Ciphertext is carried as Base64 text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class EncryptionHelper
{
    private static readonly string EncryptionKey = "REPLACE_WITH_ENCRYPTION_KEY";
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("REPLACE_WITH_SALT");

    public static string EncryptString(string plainText)
    {
        using (Aes aes = Aes.Create())
        {
            // ✅ Derive correct 32-byte key and 16-byte IV from your static key
            using (var deriveBytes = new Rfc2898DeriveBytes(EncryptionKey, Salt, 10000))
            {
                // Key and IV are the first 32 and the next 16 bytes of one derived stream, so
                // these two calls must keep this order.
                aes.Key = deriveBytes.GetBytes(32); // AES-256 requires 32-byte key
                aes.IV = deriveBytes.GetBytes(16);  // AES block size = 16 bytes
            }

            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (StreamWriter writer = new StreamWriter(cs))
                {
                    writer.Write(plainText);
                }
                // The CryptoStream is disposed before ToArray, which writes the final padded
                // block; reading the array earlier would lose it.
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }

    public static string DecryptString(string encryptedText)
    {
        using (Aes aes = Aes.Create())
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(EncryptionKey, Salt, 10000))
            {
                aes.Key = deriveBytes.GetBytes(32); // ⚠️ Must match encryption - 32 bytes
                aes.IV = deriveBytes.GetBytes(16);  // ⚠️ Must match encryption - 16 bytes
            }

            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptedText)))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(cs))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
