/*
 * Price lookups for catalog entries in a market, valid at a given time. List prices are filtered
 * by currency code. Sales prices are filtered by currency and customer context, or by a
 * PriceFilter. Discounted prices are fetched per market.
 */
using System;
using Mediachase.Commerce;
using Mediachase.Commerce.Pricing;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Generic;
using EPiServer.Commerce.Order;
using EPiServer.Core;
using Mediachase.Commerce.Catalog;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Talrolor.CommerceApi.Features.Products.Models;
using Talrolor.CommerceApi.Infrastructure.Services;
using Talrolor.CommerceApi.Features.Authentication;

namespace Talrolor.CommerceApi.Features.Products.Services;

public interface ITalrolorPriceService
{
    IEnumerable<IPriceValue> GetListPrices(MarketId marketId, DateTime validOn,
        List<CatalogKey> catalogKeys, string currencyCode);

    IEnumerable<IPriceValue> GetSalesPrices(MarketId marketId, DateTime validOn,
        List<CatalogKey> catalogKeys, string currencyCode, CustomerContext customerContext);

    IEnumerable<IPriceValue> GetSalesPrices(MarketId marketId, DateTime validOn,
        List<CatalogKey> catalogKeys, PriceFilter priceFilter);

    /// <summary>
    /// Unlike the other lookups, this takes the full IMarket and content references rather than a
    /// MarketId and catalog keys, and it has no validOn date.
    /// </summary>
    IEnumerable<Discount> GetDiscountPrices(IMarket market,
        List<ContentReference> entryLinks, string currencyCode);
}
