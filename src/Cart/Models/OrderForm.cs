using Talrolor.CommerceApi.Features.Checkout.Models;

namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// An order form of a cart or an order, with its coupons, shipments, payments and promotions.
/// </summary>
public record OrderForm
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public decimal AuthorizedPaymentTotal { get; set; }

    public decimal CapturedPaymentTotal { get; set; }

    public List<string> Coupons { get; set; } = [];

    public List<Shipment> Shipments { get; set; } = [];

    public List<Payment> Payments { get; set; } = [];

    public List<Promotion> Promotions { get; set; } = [];
}
