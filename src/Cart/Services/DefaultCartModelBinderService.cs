/*
 * Turns a stored cart (any IOrderGroup) into the API Cart model and exposes the per-part binding
 * steps for forms, shipments, payments, addresses, line items and notes. BindCart resolves the
 * cart's market once, builds the model, then fills in the totals. Every other method forwards
 * unchanged to the injected order group binder. BindCart calls BindOrderForm and BindNote through
 * their virtual members, so a subclass that overrides them changes how whole carts are bound.
 */
using EPiServer.Commerce.Order;

using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;

using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

using Currency = Talrolor.CommerceApi.Features.Cart.Models.Currency;

namespace Talrolor.CommerceApi.Features.Cart.Services;

/// <summary>
/// Default implementation of the cart model binder service.
/// </summary>
public class DefaultCartModelBinderService : ICartModelBinderService
{
    /// <summary>
    /// Shared binder that does all part-level mapping; each Bind* method other than BindCart
    /// forwards to it.
    /// </summary>
    private readonly IOrderGroupModelBinderService _orderGroupModelBinder;
    /// <summary>
    /// Used only to turn the cart's MarketId into the IMarket that shipment cost and shipping
    /// method name lookups need.
    /// </summary>
    private readonly IMarketService _marketService;

    /// <summary>
    /// Initializes a new instance of <see cref="DefaultCartModelBinderService"/>.
    /// </summary>
    /// <param name="orderGroupModelBinder">Order group model binder service.</param>
    /// <param name="marketService">The market service.</param>
    public DefaultCartModelBinderService(IOrderGroupModelBinderService orderGroupModelBinder, IMarketService marketService)
    {
        _orderGroupModelBinder = orderGroupModelBinder;
        _marketService = marketService;
    }

    /// <inheritdoc />
    public virtual Models.Cart BindCart(IOrderGroup cart)
    {
        var apiCurrency = new Currency(cart.Currency);
        // Resolved once and reused for every form, so all shipments of one cart are priced against
        // the same market.
        IMarket market = _marketService.GetMarket(cart.MarketId);

        // The API currency model wraps the commerce currency, but forms still receive the raw
        // commerce currency for price calculations. Missing notes become an empty list, so the
        // model never carries null notes.
        var cartModel = new Models.Cart(cart.OrderLink.OrderGroupId, cart.Name, cart.MarketId.Value, apiCurrency)
        {
            LastUpdated = cart.Modified,
            CustomerId = cart.CustomerId,
            Market = cart.MarketId.Value,
            Forms = cart.Forms.Select(f => BindOrderForm(f, market, cart.Currency)).ToList(),
            Notes = cart.Notes?.Select(n => BindNote(n)).ToList() ?? []
        };

        // Totals are recalculated from the cart's current contents through the commerce order
        // group extension methods. Only each Amount is kept; the currency lives on the model
        // itself.
        cartModel.TotalPrice = cart.GetTotal().Amount;
        cartModel.SubTotalPrice = cart.GetSubTotal().Amount;
        cartModel.TaxTotal = cart.GetTaxTotal().Amount;
        cartModel.OrderDiscountTotal = cart.GetOrderDiscountTotal().Amount;
        cartModel.ShippingTotal = cart.GetShippingTotal().Amount;
        cartModel.ShippingDiscountTotal = cart.GetShippingDiscountTotal().Amount;
        cartModel.ShippingSubTotal = cart.GetShippingSubTotal().Amount;

        return cartModel;
    }

    /// <inheritdoc />
    public virtual OrderForm BindOrderForm(IOrderForm form, IMarket market, Mediachase.Commerce.Currency currency)
    {
        return _orderGroupModelBinder.BindOrderForm(form, market, currency);
    }

    /// <inheritdoc />
    public virtual Shipment BindShipment(IShipment shipment, IMarket market, Mediachase.Commerce.Currency currency)
    {
        return _orderGroupModelBinder.BindShipment(shipment, market, currency);
    }

    /// <inheritdoc />
    public virtual Talrolor.CommerceApi.Features.Checkout.Models.Payment BindPayment(IPayment payment)
    {
        return _orderGroupModelBinder.BindPayment(payment);
    }

    /// <inheritdoc />
    public virtual CommerceAddress BindCommerceAddress(IOrderAddress address)
    {
        return _orderGroupModelBinder.BindCommerceAddress(address);
    }

    /// <inheritdoc />
    public virtual IOrderAddress BindOrderAddress(IOrderAddress address, CommerceAddress commerceAddress)
    {
        // Writes onto and returns the same address instance, so the caller must save the order
        // group for the change to persist.
        return _orderGroupModelBinder.BindOrderAddress(address, commerceAddress);
    }

    /// <inheritdoc />
    public virtual CartLine BindLineItem(ILineItem lineItem, Mediachase.Commerce.Currency currency)
    {
        return _orderGroupModelBinder.BindLineItem(lineItem, currency);
    }

    /// <inheritdoc />
    public virtual Note BindNote(IOrderNote note)
    {
        return _orderGroupModelBinder.BindNote(note);
    }
}
