/*
 * Checkout steps applied to a cart: shipping addresses and methods, shipments, line moves,
 * payments and notes each return a CartResponse. The final step converts the cart to a purchase
 * order and returns an OrderResponse instead.
 */
using System;
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Products.Models;
using Talrolor.CommerceApi.Features.Products.Services;
using Mediachase.Commerce;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Cart.Services;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Talrolor.CommerceApi.Features.Markets.Services;

using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Markets.Models;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public interface ICheckoutService
{
    /// <summary>
    /// shipmentId defaults to null here and in SetShippingMethod; when given, it picks one shipment
    /// by id.
    /// </summary>
    CartResponse SetShippingAddress(ICart cart, CommerceAddress commerceAddress, int? shipmentId = null);
    CartResponse SetShippingMethod(ICart cart, Guid shippingMethodId, int? shipmentId = null);
    CartResponse AddShipment(ICart cart);
    CartResponse DeleteShipment(ICart cart, int shipmentId);
    CartResponse MoveLineToShipment(ICart cart, string sku, int shipmentId);
    CartResponse AddPayment(ICart cart, AddPaymentRequest paymentRequest);
    /// <summary>
    /// Takes the existing IPayment to change alongside the request that carries the new values.
    /// </summary>
    CartResponse UpdatePayment(ICart cart, IPayment updatePayment, UpdatePaymentRequest payment);
    CartResponse AddNote(ICart cart, string title, string message);

    OrderResponse ConvertToPurchaseOrder(ICart cart);
}
