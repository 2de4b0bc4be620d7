/*
 * Encrypts and decrypts strings with AES in CBC mode under a hex-encoded key. The output is Base64
 * of a random per-call IV followed by the ciphertext, and Decrypt splits that layout back apart.
 * In Development or Staging environments, or when the key is null, both methods return their input
 * unchanged.
 */
using Microsoft.Extensions.Hosting;
using System.Security.Cryptography;

namespace Application.Services;

public class EncryptionService : IEncryptionService
{
    private readonly string _symmetricKey;
    private readonly IHostEnvironment _env;

    public EncryptionService(string symmetricKey, IHostEnvironment env)
    {
        _symmetricKey = symmetricKey;
        _env = env;
    }

    public string Encrypt(string data)
    {
        if (_env.IsDevelopment() || _env.IsStaging())
            return data;

        if (_symmetricKey == null)
            return data;

        using var aes = Aes.Create();
        // The key is parsed from hex, so AES needs 32, 48 or 64 hex digits (16, 24 or 32 bytes);
        // any other length makes this assignment throw.
        aes.Key = StringToByteArray(_symmetricKey);
        aes.Mode = CipherMode.CBC;
        aes.GenerateIV();

        using var ms = new MemoryStream();
        using var encryptor = aes.CreateEncryptor();
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        {
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(data);
            cs.Write(plainBytes, 0, plainBytes.Length);
            cs.FlushFinalBlock();
        }

        // Prepend IV to encrypted data
        var encryptedData = ms.ToArray();
        // Example: 5 UTF-8 bytes pad to one 16-byte block (PKCS7 is the default), and adding the
        // 16-byte IV gives 32 bytes, or 44 Base64 characters.
        var combined = new byte[aes.IV.Length + encryptedData.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(encryptedData, 0, combined, aes.IV.Length, encryptedData.Length);

        return Convert.ToBase64String(combined);
    }

    public string Decrypt(string encryptedData)
    {
        if (_env.IsDevelopment() || _env.IsStaging())
            return encryptedData;

        if (_symmetricKey == null)
            return encryptedData;

        using var aes = Aes.Create();
        var combined = Convert.FromBase64String(encryptedData);

        // Extract IV from the beginning
        var iv = new byte[aes.IV.Length];
        // The IV length comes from a fresh Aes instance (16 bytes), which matches the prefix
        // Encrypt writes; every byte after it is ciphertext.
        var cipherText = new byte[combined.Length - iv.Length];

        Buffer.BlockCopy(combined, 0, iv, 0, iv.Length);
        Buffer.BlockCopy(combined, iv.Length, cipherText, 0, cipherText.Length);

        aes.Key = StringToByteArray(_symmetricKey);
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;

        using var ms = new MemoryStream();
        using var decryptor = aes.CreateDecryptor();
        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
        {
            cs.Write(cipherText, 0, cipherText.Length);
            cs.FlushFinalBlock();
            // The buffer is read only after FlushFinalBlock, so the last block is decrypted and
            // its padding removed; a wrong key or altered data usually throws
            // CryptographicException at that flush.
            var plainBytes = ms.ToArray();
            return System.Text.Encoding.UTF8.GetString(plainBytes);
        }
    }

    private byte[] StringToByteArray(string hex)
    {
        // Each pair of hex digits becomes one byte, e.g. "0aff" gives {0x0A, 0xFF}; with an odd
        // length the last digit is dropped, and a non-hex pair throws FormatException.
        int NumberChars = hex.Length / 2;
        byte[] bytes = new byte[NumberChars];
        for (int i = 0; i < NumberChars; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }
}
