/*
 * Encrypts and decrypts strings with AES, using one key and IV loaded from configuration when the
 * helper is built, and carries ciphertext as Base64 text; Decrypt reverses Encrypt.
 */
using System.Security.Cryptography;
using System.Text;
using Talrolor.CommerceApi.Configuration.Models;
using Microsoft.Extensions.Options;

namespace Talrolor.CommerceApi.Features.Helpers;

public class EncryptionHelper : IEncryptionHelper
{
    private readonly byte[] key;
    private readonly byte[] iv;

    public EncryptionHelper(IOptions<TalrolorCommerceApiOptions> options)
    {
        // Key and IV are the UTF-8 bytes of the configured strings, so these must encode to a
        // valid AES key size (16, 24 or 32 bytes) and a 16-byte IV, or the assignments in Encrypt
        // and Decrypt throw.
        key = Encoding.UTF8.GetBytes(options.Value.Encryption.Key);
        iv = Encoding.UTF8.GetBytes(options.Value.Encryption.Iv);
    }

    public string Encrypt(string data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        byte[] encrypted;
        using (var ms = new MemoryStream())
        {
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                var plainBytes = Encoding.UTF8.GetBytes(data);
                cs.Write(plainBytes, 0, plainBytes.Length);
            }
            // ToArray runs only after the CryptoStream is disposed, because disposal writes the
            // final padded block; reading earlier would lose it.
            encrypted = ms.ToArray();
        }
        return Convert.ToBase64String(encrypted);
    }

    public string Decrypt(string data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        byte[] decrypted;
        using (var ms = new MemoryStream(Convert.FromBase64String(data)))
        {
            using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            {
                using (var resultStream = new MemoryStream())
                {
                    cs.CopyTo(resultStream);
                    decrypted = resultStream.ToArray();
                }
            }
        }
        return Encoding.UTF8.GetString(decrypted);
    }
}
