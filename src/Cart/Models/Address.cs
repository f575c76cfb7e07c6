namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents an address with details such as street, city, state, and country.
/// </summary>
public record Address
{
    /// <summary>
    /// First line of the address.
    /// </summary>
    public string Address1 { get; set; } = string.Empty;

    /// <summary>
    /// Second line of the address.
    /// </summary>
    public string Address2 { get; set; } = string.Empty;

    /// <summary>
    /// Third line of the address.
    /// </summary>
    public string Address3 { get; set; } = string.Empty;

    /// <summary>
    /// City of the address.
    /// </summary>
    public string City { get; set; } = string.Empty;

    /// <summary>
    /// State or region of the address.
    /// </summary>
    public string State { get; set; } = string.Empty;

    /// <summary>
    /// Postal code of the address.
    /// </summary>
    public string Postcode { get; set; } = string.Empty;

    /// <summary>
    /// Country of the address.
    /// </summary>
    public Country Country { get; set; } = new Country();
}
