/*
 * Builds the prices an item can show. List prices come from the price service, filtered to the
 * MSRP price group and one currency. Sales prices are filtered to the price groups that apply to
 * the given customer context. For each item, the lowest promotional price is returned with its
 * text and end date. Both sales price methods share one lookup, and the customer overload only
 * builds the filter.
 */
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Products.Models;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Pricing;
using System.Linq;
namespace Talrolor.CommerceApi.Features.Products.Services;
public class DefaultTalrolorPriceService : ITalrolorPriceService
{
    private readonly IPriceService _priceService;
    private readonly ICustomerPricingService _customerPricingService;
    private readonly IPromotionEngine _promotionEngine;
    private readonly IContentLoader _contentLoader;

    /// <summary>
    /// This is resolved once per instance. It picks the price type whose definition description is
    /// exactly "MSRP", and LINQ First throws InvalidOperationException when none matches, so
    /// constructing the service then fails.
    /// </summary>
    private readonly CustomerPricing _msrpPriceGroup = new(PriceTypeConfiguration.Instance.PriceTypeDefinitions.First(m => m.Value.Description == "MSRP").Key, Constants.MSRP);

    public DefaultTalrolorPriceService(IPriceService priceService, ICustomerPricingService customerPricingService, IPromotionEngine promotionEngine, IContentLoader contentLoader)
    {
        _priceService = priceService;
        _customerPricingService = customerPricingService;
        _promotionEngine = promotionEngine;
        _contentLoader = contentLoader;
    }

    public IEnumerable<Discount> GetDiscountPrices(IMarket market, List<ContentReference> entryLinks, string currencyCode)
    {
        // Select is deferred, so the results are mapped and the campaigns loaded again each time
        // the returned sequence is enumerated.
        return _promotionEngine.GetDiscountPrices(entryLinks, market, currencyCode).Select(d =>
        {
            // The cheapest promotion wins: with discounted prices 90 and 80, the entry reports 80
            // along with that promotion's text and dates.
            var discountPrice = d.DiscountPrices.OrderBy(m => m.Price.Amount).First();
            var campaign = _contentLoader.Get<SalesCampaign>(discountPrice.Promotion.Schedule.CampaignLink);
            return new Discount
            {
                Product = d.EntryLink,
                Price = discountPrice.Price.Amount,
                Description = string.IsNullOrEmpty(discountPrice.Promotion.Description) ? discountPrice.Promotion.Name : discountPrice.Promotion.Description,
                ExpiryDate = discountPrice.Promotion.Schedule.UseCampaignDate ? campaign.ValidUntil : discountPrice.Promotion.Schedule.ValidUntil
            };
        });

    }
    public IEnumerable<IPriceValue> GetListPrices(MarketId marketId, DateTime validOn, List<CatalogKey> catalogKeys, string currencyCode)
    {
        var filter = new PriceFilter
        {
            Currencies = [currencyCode],
            CustomerPricing = [_msrpPriceGroup]
        };
        // Only the MSRP group is in the filter, so prices from other groups never come back as
        // list prices.
        return _priceService.GetPrices(marketId, validOn, catalogKeys, filter);
    }
    public IEnumerable<IPriceValue> GetSalesPrices(MarketId marketId, DateTime validOn, List<CatalogKey> catalogKeys, string currencyCode, CustomerContext customerContext)
    {
        var priceFilter = new PriceFilter
        {
            Currencies = [currencyCode],
            CustomerPricing = _customerPricingService.GetCustomerPricing(customerContext)
        };

        return GetSalesPrices(marketId, validOn, catalogKeys, priceFilter);
    }
    public IEnumerable<IPriceValue> GetSalesPrices(MarketId marketId, DateTime validOn, List<CatalogKey> catalogKeys, PriceFilter priceFilter)
    {
        return _priceService.GetPrices(marketId, validOn, catalogKeys, priceFilter);
    }
}
