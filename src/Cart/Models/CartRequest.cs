namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents a request to interact with a shopping cart.
/// </summary>
public record CartRequest
{
    /// <summary>
    /// The order group id of the order in the commerce backend order repository tables
    /// </summary>
    public required int Id { get; set; }

    /// <summary>
    /// The name of the cart that needs to be created or returned
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The market string in which the order is being placed
    /// </summary>
    public required string Market { get; set; }

    /// <summary>
    /// The currency string with which the cart is being defaulted to in the market
    /// </summary>
    public required string Currency { get; set; }
}
