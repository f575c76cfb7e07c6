/*
 * Resolves the market for a request from a market id kept on the instance. Reading before any
 * market is set falls back to the default market, and setting rejects ids the market service
 * cannot find.
 */
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

namespace Talrolor.CommerceApi.Infrastructure;

public class CurrentMarket : ICurrentMarket
{
    private readonly IMarketService _marketService;
    protected MarketId? _currentMarketId;

    public CurrentMarket(IMarketService marketService)
    {
        _marketService = marketService;
    }

    public virtual IMarket GetCurrentMarket()
    {
        return _marketService.GetMarket(_currentMarketId?.Value ?? MarketId.Default);
    }

    public virtual void SetCurrentMarket(MarketId marketId)
    {
        if (_marketService.GetMarket(marketId) is null) throw new ArgumentException($"Market with id {marketId} does not exist");
        _currentMarketId = marketId;
    }
}
