namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents an error associated with the unified cart
/// </summary>
public record CartError
{
    /// <summary>
    /// The cart line item in which the error relates to
    /// </summary>
    public string Sku { get; set; } = string.Empty;

    /// <summary>
    /// The error message associated with the cart line item operation
    /// </summary>
    public List<string> Message { get; set; } = [];
}
