/*
 * Converts a CustomerContext to and from an opaque string. Encrypt serializes it to JSON and
 * passes the text to IEncryptionHelper. Decrypt reverses this and returns null when the decrypted
 * text is null or empty.
 */
using System.Text.Json;

using Talrolor.CommerceApi.Features.Helpers;

namespace Talrolor.CommerceApi.Features.Authentication;

public class CustomerContextHelper : ICustomerContextHelper
{
    private readonly IEncryptionHelper encryptionHelper;

    public CustomerContextHelper(IEncryptionHelper encryptionHelper)
    {
        this.encryptionHelper = encryptionHelper;
    }

    public CustomerContext? Decrypt(string encrypted)
    {
        var serializedContext = encryptionHelper.Decrypt(encrypted);
        if (string.IsNullOrEmpty(serializedContext))
        {
            return null;
        }

        // Malformed JSON here makes the serializer throw rather than return null.
        return JsonSerializer.Deserialize<CustomerContext>(serializedContext);
    }

    public string? Encrypt(CustomerContext customerContext)
    {
        var serializedContext = JsonSerializer.Serialize(customerContext);
        return encryptionHelper.Encrypt(serializedContext);
    }
}
