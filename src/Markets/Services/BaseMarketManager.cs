/*
 * Turns commerce markets into API Market records and builds each one's storefront address from the
 * CMS site definitions. Subclasses must supply DetermineMarket, while GetMarkets and
 * BuildMarketUrl can be overridden. Site definitions are read once in the constructor and reused
 * for every URL, so this instance does not see later site or host changes.
 */
using EPiServer.Web;

using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

namespace Talrolor.CommerceApi.Features.Markets.Services;

public abstract class BaseMarketManager : IMarketManager
{
    protected readonly IMarketService _marketService;
    protected readonly ISiteDefinitionRepository _siteDefinitionRepository;
    protected readonly Configuration.Models.TalrolorCommerceApiOptions _jhoosecommerceApiOptions;

    /// <summary>
    /// Snapshot taken at construction; BuildMarketUrl only ever reads its first entry.
    /// </summary>
    private List<SiteDefinition> _sites;

    public BaseMarketManager(IMarketService marketService, ISiteDefinitionRepository siteDefinitionRepository, Configuration.Models.TalrolorCommerceApiOptions jhoosecommerceApiOptions)
    {
        _marketService = marketService;
        _siteDefinitionRepository = siteDefinitionRepository;
        _jhoosecommerceApiOptions = jhoosecommerceApiOptions;

        _sites = _siteDefinitionRepository.List().ToList();
    }

    public abstract Models.MarketDetails DetermineMarket(Markets.MarketRequest request);

    public virtual string BuildMarketUrl(IMarket market)
    {
        // First throws when no site definition exists.
        var siteDefinition = _sites.First();

        // Select the first host where the language matches the market's default language
        var hostDefinition = siteDefinition.Hosts.FirstOrDefault(h => h.Language?.Name == market.DefaultLanguage.Name);
        // Fallback: prefer the first host that is the edit host
        hostDefinition ??= siteDefinition.Hosts.FirstOrDefault(h => h.Type == HostDefinitionType.Edit) ??
        // Second fallback: prefer the first wildcard host
                            siteDefinition.Hosts.FirstOrDefault(h => h.IsWildcardHost()) ??
        // Final fallback: take the first host in the site definition
                            siteDefinition.Hosts.First();

        // For example, a host whose absolute URI ends in a slash, with default language en-GB,
        // yields that URI followed by "en-gb/".
        return hostDefinition.Url.AbsoluteUri + market.DefaultLanguage.Name.ToLower() + "/";
    }

    /// <inheritdoc />
    public virtual List<Market> GetMarkets(List<IMarket> markets)
    {
        var marketList = new List<Market>();

        // Disabled markets are dropped here, so every returned Market has IsEnabled true.
        var activeMarkets = markets.Where(m => m.IsEnabled).ToList();

        foreach (var market in activeMarkets)
        {
            // Languages and currencies become their names and codes, and each market's URL is
            // built separately through the overridable BuildMarketUrl.
            marketList.Add(new Market()
            {
                MarketId = market.MarketId.Value,
                IsEnabled = market.IsEnabled,
                MarketName = market.MarketName,
                DefaultLanguage = market.DefaultLanguage.Name,
                Languages = market.Languages.Select(l => l.Name).ToList(),
                DefaultCurrency = market.DefaultCurrency,
                Currencies = market.Currencies.Select(c => c.CurrencyCode).ToList(),
                Countries = market.Countries.ToList(),
                PricesIncludeTax = market.PricesIncludeTax,
                MarketUrl = BuildMarketUrl(market)
            });
        }

        return marketList;
    }
}
