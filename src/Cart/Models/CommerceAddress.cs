namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// An address of a shipment, a payment or a customer.
/// </summary>
public record CommerceAddress
{
    /// <summary>
    /// The address's id in the commerce backend.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public Address Address { get; set; } = new Address();

    public string Phone { get; set; } = string.Empty;

    /// <summary>
    /// The names of the address's types, such as Shipping and Billing.
    /// </summary>
    public List<string> AddressTypes { get; set; } = [];
}
