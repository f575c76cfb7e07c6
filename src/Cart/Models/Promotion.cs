namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// A promotion applied to an order form, and what it saved.
/// </summary>
public record Promotion
{
    public Guid Id { get; set; }

    public string CouponCode { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public decimal SavedAmount { get; set; }

    public string? DiscountType { get; set; }

    public string? RewardType { get; set; }

    public bool IsRedeemed { get; set; }
}
