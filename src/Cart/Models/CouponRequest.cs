namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Request body for adding a coupon code to a cart.
/// </summary>
public record CouponRequest
{
    public string? CouponCode { get; set; }
}
