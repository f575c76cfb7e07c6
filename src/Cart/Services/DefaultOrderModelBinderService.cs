/*
 * Converts a placed purchase order into the API PurchaseOrder model. The model carries the same
 * totals, forms and notes as a cart, plus the order number and expiration date. BindOrder resolves
 * the market once and binds forms and notes through this class's virtual methods. Those methods,
 * like every other Bind* method here, forward to the shared order group binder. BindOrder itself
 * is not virtual, so subclasses can change its output only through those part methods.
 */
using EPiServer.Commerce.Order;

using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;

using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

using CommerceAddress = Talrolor.CommerceApi.Features.Cart.Models.CommerceAddress;
using Currency = Talrolor.CommerceApi.Features.Cart.Models.Currency;
using Payment = Talrolor.CommerceApi.Features.Checkout.Models.Payment;
using CommerceCurrency = Mediachase.Commerce.Currency;
using CommercePayment = EPiServer.Commerce.Order.IPayment;
using CommerceShipment = EPiServer.Commerce.Order.IShipment;

namespace Talrolor.CommerceApi.Features.Cart.Services;

/// <summary>
/// Default implementation of the purchase order model binder service.
/// </summary>
public class DefaultOrderModelBinderService : IPurchaseOrderModelBinderService
{
    /// <summary>
    /// Shared binder that does the part-level mapping for forms, shipments, payments, addresses,
    /// line items and notes.
    /// </summary>
    private readonly IOrderGroupModelBinderService _orderGroupModelBinder;
    /// <summary>
    /// Resolves the order's MarketId to the IMarket that shipment cost and shipping method name
    /// lookups need.
    /// </summary>
    private readonly IMarketService _marketService;

    /// <summary>
    /// Initializes a new instance of <see cref="DefaultOrderModelBinderService"/>.
    /// </summary>
    /// <param name="orderGroupModelBinder">Order group model binder service.</param>
    /// <param name="marketService">The market service.</param>
    public DefaultOrderModelBinderService(IOrderGroupModelBinderService orderGroupModelBinder, IMarketService marketService)
    {
        _orderGroupModelBinder = orderGroupModelBinder;
        _marketService = marketService;
    }

    /// <inheritdoc />
    public PurchaseOrder BindOrder(IPurchaseOrder order)
    {
        // The API Currency model is built for the response, while the raw commerce currency is
        // what the forms use for pricing.
        var apiCurrency = new Currency(order.Currency);
        // One market instance is passed to every form, so all shipments of the order are priced
        // against it.
        IMarket market = _marketService.GetMarket(order.MarketId);

        // Notes are enumerated directly, so order.Notes must not be null. Totals come from the
        // order group extension methods over the order's current contents, and only each Money's
        // Amount is kept.
        return new PurchaseOrder(order.OrderLink.OrderGroupId, order.Name, order.MarketId.Value, apiCurrency)
        {
            OrderNumber = order.OrderNumber,
            ExpirationDate = order.ExpirationDate,
            LastUpdated = order.Modified,
            CustomerId = order.CustomerId,
            Market = order.MarketId.Value,
            Forms = order.Forms.Select(f => BindOrderForm(f, market, order.Currency)).ToList(),
            Notes = order.Notes.Select(n => BindNote(n)).ToList(),
            TotalPrice = order.GetTotal().Amount,
            SubTotalPrice = order.GetSubTotal().Amount,
            TaxTotal = order.GetTaxTotal().Amount,
            OrderDiscountTotal = order.GetOrderDiscountTotal().Amount,
            ShippingTotal = order.GetShippingTotal().Amount,
            ShippingDiscountTotal = order.GetShippingDiscountTotal().Amount,
            ShippingSubTotal = order.GetShippingSubTotal().Amount
        };
    }

    /// <inheritdoc />
    public virtual OrderForm BindOrderForm(IOrderForm form, IMarket market, CommerceCurrency currency)
    {
        return _orderGroupModelBinder.BindOrderForm(form, market, currency);
    }

    /// <inheritdoc />
    public virtual Shipment BindShipment(CommerceShipment shipment, IMarket market, Mediachase.Commerce.Currency currency)
    {
        return _orderGroupModelBinder.BindShipment(shipment, market, currency);
    }

    /// <inheritdoc />
    public virtual Payment BindPayment(CommercePayment payment)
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
        // Changes the given address in place and returns it; saving the order is up to the caller.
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
