/*
 * The market manager the add-on registers. DetermineMarket picks the enabled market whose storefront
 * address the request URL starts with, ignoring case, and falls back to the default market.
 */
using EPiServer.Web;

using Talrolor.CommerceApi.Configuration.Models;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Markets.Models;

using Mediachase.Commerce;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders.Managers;

using Microsoft.Extensions.Options;

namespace Talrolor.CommerceApi.Features.Markets.Services;

/// <summary>
/// Finding a market relies on _marketService and BuildMarketUrl, which come from BaseMarketManager;
/// the constructor passes the unwrapped options value to that base.
/// </summary>
public class DefaultMarketManager : BaseMarketManager
{
    public DefaultMarketManager(IMarketService marketService, ISiteDefinitionRepository siteDefinitionRepository, IOptions<TalrolorCommerceApiOptions> options)
        : base(marketService, siteDefinitionRepository, options.Value)
    {
    }

    public override MarketDetails DetermineMarket(MarketRequest request)
    {
        // Markets are tried in the order GetAllMarkets returns them, and the first whose URL is a
        // prefix of the request URL wins, not the longest. If one enabled market's URL is a prefix
        // of another's, the one listed first takes both. The MarketId.Default fallback is used
        // without checking that it is enabled.
        var market = _marketService.GetAllMarkets()
            .Where(m => m.IsEnabled)
            .FirstOrDefault(m => request.RequestUrl.StartsWith(BuildMarketUrl(m), StringComparison.OrdinalIgnoreCase))
            ?? _marketService.GetMarket(MarketId.Default);

        // Each country name comes from the first row CountryManager returns for the code, with
        // inactive countries left out; a code with no row gets an empty name.
        return new MarketDetails
        {
            Currency = market.DefaultCurrency.CurrencyCode,
            Market = market.MarketId.Value,
            Language = market.DefaultLanguage.Name,
            MarketName = market.MarketName,
            Countries = market.Countries.Select(code => new Country
            {
                Code = code,
                Name = CountryManager.GetCountry(code, false).Country.FirstOrDefault()?.Name ?? string.Empty
            }).ToList()
        };
    }
}
