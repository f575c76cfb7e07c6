/*
 * Wraps another current-market provider. Until a market is set on this instance, reads go to the
 * inner provider. Once one is set, reads use the stored id. Each set is checked first and then
 * forwarded, so the inner provider ends up holding the same market.
 */
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

namespace Talrolor.CommerceApi.Infrastructure;

public class ProxyCurrentMarket : CurrentMarket
{
    private readonly ICurrentMarket _innerCurrentMarket;
    private readonly IMarketService _marketService;

    public ProxyCurrentMarket(
        ICurrentMarket currentMarket,
        IMarketService marketService) : base(marketService)
    {
        _innerCurrentMarket = currentMarket;
        _marketService = marketService;
    }

    public override IMarket GetCurrentMarket()
    {
        if (_currentMarketId is null) return _innerCurrentMarket.GetCurrentMarket();
        return _marketService.GetMarket(_currentMarketId.Value);
    }

    public override void SetCurrentMarket(MarketId marketId)
    {
        if (_marketService.GetMarket(marketId) is null) throw new ArgumentException($"Market with id {marketId} does not exist");
        _currentMarketId = marketId;
        _innerCurrentMarket.SetCurrentMarket(marketId);
    }
}
