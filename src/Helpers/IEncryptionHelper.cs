/*
 * Encrypts a string, and decrypts one back, both as strings.
 */
namespace Talrolor.CommerceApi.Features.Helpers;

public interface IEncryptionHelper
{
    string Encrypt(string data);
    string Decrypt(string data);
}
