/*
 * Market selection contract: it resolves the market for an incoming MarketRequest, builds a URL
 * for a given market, and maps commerce IMarket objects to a list of API Market models.
 */
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Internal;
using EPiServer.Web.Routing;
using Talrolor.CommerceApi.Features.Markets.Models;
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;
using Microsoft.Extensions.Options;
using Mediachase.Commerce.Plugins.Payment;

namespace Talrolor.CommerceApi.Features.Markets.Services
{
    public interface IMarketManager
    {
        string BuildMarketUrl(IMarket market);
        MarketDetails DetermineMarket(MarketRequest request);
        List<Market> GetMarkets(List<IMarket> markets);
    }
}
