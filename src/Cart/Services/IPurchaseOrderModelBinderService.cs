/*
 * Adds purchase-order binding, from IPurchaseOrder to a PurchaseOrder model, to the shared
 * order-group binder.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Checkout.Models;

namespace Talrolor.CommerceApi.Features.Cart.Services;

public interface IPurchaseOrderModelBinderService : IOrderGroupModelBinderService
{
    PurchaseOrder BindOrder(IPurchaseOrder order);
}
