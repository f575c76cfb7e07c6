/*
 * Response carrying a purchase order, which is set through its constructor.
 */
namespace Talrolor.CommerceApi.Features.Checkout.Models;

public record OrderResponse
{
    public OrderResponse(PurchaseOrder order)
    {
        Order = order;
    }

    public PurchaseOrder Order { get; set; }
}
