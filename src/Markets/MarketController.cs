/*
 * Serves two JSON endpoints that need a Bearer token and the named CORS policy. The GET endpoint
 * keeps the raw market list from the market service in memory under one shared key for 15 minutes.
 * It then has the market manager turn that list into API records on every request. The POST
 * endpoint passes the request body straight to the market manager's DetermineMarket and wraps the
 * result.
 */
using Talrolor.CommerceApi.Features.Markets.Models;
using Talrolor.CommerceApi.Features.Markets.Services;

using Mediachase.Commerce.Markets;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Talrolor.CommerceApi.Features.Markets;

[ApiController]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[EnableCors("TalrolorCommerceApiPolicy")]
public class MarketController : ControllerBase
{
    private readonly IMarketService _marketService;
    private readonly IMarketManager _marketManager;
    private readonly IMemoryCache _memoryCache;
    /// <summary>
    /// Used for both the in-memory entry lifetime and the ResponseCache header, so both expire
    /// after the same 900 seconds.
    /// </summary>
    private const int _cacheDurationInSeconds = 900; //15 minutes cache

    public MarketController(IMarketService marketService, IMarketManager marketManager, IMemoryCache memoryCache)
    {
        _marketService = marketService;
        _marketManager = marketManager;
        _memoryCache = memoryCache;
    }

    [HttpGet]
    [ProducesResponseType((int)System.Net.HttpStatusCode.OK)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.Unauthorized)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.InternalServerError)]
    [ResponseCache(Duration = _cacheDurationInSeconds, Location = ResponseCacheLocation.Any)]
    public ActionResult<MarketsResponse> Markets()
    {
        // Only the raw market list is cached, so the conversion and URL building below run on
        // every call. A null service result is cached as an empty list, which leaves the response
        // empty until the entry expires.
        var markets = _memoryCache.GetOrCreate("Markets", entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(_cacheDurationInSeconds);
            var allMarkets = _marketService.GetAllMarkets();

            return allMarkets?.ToList() ?? [];
        });

        // GetOrCreate is nullable-annotated, so the fallback hands GetMarkets an empty list rather
        // than null.
        var marketModels = _marketManager.GetMarkets(markets: markets ?? []);

        return Ok(new MarketsResponse()
        {
            Markets = marketModels
        });
    }

    [HttpPost]
    [Route("determinemarket")]
    [ProducesResponseType((int)System.Net.HttpStatusCode.OK)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.Unauthorized)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)System.Net.HttpStatusCode.InternalServerError)]
    public ActionResult<MarketResponse> DetermineMarket([FromBody] MarketRequest marketRequest)
    {
        // Which market is chosen depends entirely on the manager implementation; its result is
        // returned unchanged.
        var market = _marketManager.DetermineMarket(marketRequest);

        return Ok(new MarketResponse()
        {
            MarketDetails = market
        });
    }
}
