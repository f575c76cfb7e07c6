namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// A note on a cart or an order.
/// </summary>
public record Note
{
    public int? Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
}
