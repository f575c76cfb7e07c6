/*
 * The add-on's settings, bound from the TalrolorCommerceApi configuration section.
 */
namespace Talrolor.CommerceApi.Configuration.Models;

public class TalrolorCommerceApiOptions
{
    /// <summary>
    /// The key a caller sends as X-Auth-Key to get an anonymous token.
    /// </summary>
    public string AuthorizationKey { get; set; } = string.Empty;

    /// <summary>
    /// The key that signs and validates the API's tokens.
    /// </summary>
    public string JwtKey { get; set; } = string.Empty;

    /// <summary>
    /// The AES key and IV that encrypt the customer context.
    /// </summary>
    public EncryptionOptions Encryption { get; set; } = new();

    /// <summary>
    /// Makes image URLs absolute on the site's URL.
    /// </summary>
    public bool CreateAbsoluteUrls { get; set; }
}

public class EncryptionOptions
{
    public string Key { get; set; } = string.Empty;
    public string Iv { get; set; } = string.Empty;
}
