/*
 * Maps EPiServer Commerce order-group parts to API models; the cart and purchase-order binders
 * build on it.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Mediachase.Commerce;
using Currency = Mediachase.Commerce.Currency;

namespace Talrolor.CommerceApi.Features.Cart.Services
{
    public interface IOrderGroupModelBinderService
    {
        /// <summary>
        /// Forms and shipments are bound with both market and currency, line items with currency
        /// only.
        /// </summary>
        OrderForm BindOrderForm(IOrderForm form, IMarket market, Currency currency);
        Shipment BindShipment(IShipment shipment, IMarket market, Currency currency);
        Payment BindPayment(IPayment payment);
       
        CommerceAddress BindCommerceAddress(IOrderAddress address);
        /// <summary>
        /// Runs the other way, applying a CommerceAddress onto an existing IOrderAddress and
        /// returning an IOrderAddress.
        /// </summary>
        IOrderAddress BindOrderAddress(IOrderAddress address, CommerceAddress commerceAddress);
        CartLine BindLineItem(ILineItem lineItem, Currency currency);
        Note BindNote(IOrderNote note);
    }
}
