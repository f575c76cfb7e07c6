/*
 * The line item part of the order group binder: a line becomes a CartLine with its prices,
 * discount and tax in the order's currency, and the primary image of its catalog entry.
 */
using EPiServer.Commerce.Order;

using Talrolor.CommerceApi.Features.Cart.Models;

using CommerceCurrency = Mediachase.Commerce.Currency;

namespace Talrolor.CommerceApi.Features.Cart.Services;

public partial class DefaultOrderGroupModelBinderService
{
    /// <inheritdoc />
    public virtual CartLine BindLineItem(ILineItem lineItem, CommerceCurrency currency)
    {
        var entry = lineItem.GetEntryContent();
        var discountedPrice = lineItem.GetDiscountedPrice(currency).Amount;
        var salesTax = lineItem.GetSalesTax(currency).Amount;

        return new CartLine
        {
            Id = lineItem.LineItemId,
            Sku = lineItem.Code,
            DisplayName = lineItem.DisplayName ?? string.Empty,
            Qty = lineItem.Quantity,
            PlacedPrice = lineItem.PlacedPrice,
            DiscountedPrice = discountedPrice,
            SalesTax = salesTax,
            TotalPrice = discountedPrice + salesTax,
            EntryDiscount = lineItem.GetEntryDiscount(),
            ImageUrl = entry is null ? string.Empty : _productImageService.GetPrimaryImage(entry)
        };
    }
}
