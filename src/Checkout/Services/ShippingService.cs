/*
 * Builds the priced shipping options for a cart. It loads shipping methods in the language of the
 * cart market's default, keeps the active ones that serve the requested country, and prices each
 * one by creating the plug-in class named on its shipping option. The result is sorted by
 * Ordering. Pricing reads the cart's first form and its first shipment, so the cart needs both.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public class ShippingService : IShippingService
{
    private readonly IMarketService _marketService;

    public ShippingService(IMarketService marketService)
    {
        _marketService = marketService;
    }

    public List<ShippingMethod> GetShippingMethods(ShippingMethodsRequest shippingRequest,
        CustomerContext customerContext, ICart cart)
    {
        var shippingOptions = new List<ShippingMethod>();

        // The language comes from the cart's market, not from the request.
        var shippingDto = ShippingManager.GetShippingMethods(_marketService
            .GetMarket(cart.MarketId).DefaultLanguage.Name);
        var filteredShipping = shippingDto.ShippingMethod.Where(x => x.IsActive);
        var country = CountryManager.GetCountry(shippingRequest.ShippingCountry, false).Country.FirstOrDefault();
        // An unknown country code gives id 0. That id then passes only methods that list no
        // countries, unless a country row has id 0.
        var countryId = (country?.CountryId ?? 0);
        foreach (var item in filteredShipping)
        {
            var shippingCountries = item.GetShippingCountryRows();
            // A method with no country rows ships everywhere. For example, a method limited to
            // rows with ids 3 and 7 is skipped when countryId is 5.
            if (shippingCountries.Length > 0 && !shippingCountries.Any(x => x.CountryId.Equals(countryId))) continue;

            var option = shippingDto.ShippingOption.FindByShippingOptionId(item.ShippingOptionId);
            // ClassName is the type name of the shipping plug-in that computes this method's rate.
            var className = option.ClassName;
            var rate = GetShippingRate(className, item.ShippingMethodId, cart);
            shippingOptions.Add(new()
            {
                DisplayName = item.DisplayName,
                Id = item.ShippingMethodId,
                Price = rate,
                Order = item.Ordering,
                IsDefault = item.IsDefault,
                ClassName = className
            });
        }

        return shippingOptions.OrderBy(x => x.Order).ToList();
    }

    public decimal GetShippingRate(string className, Guid shippingMethodId, ICart cart)
    {
        var errorMessage = string.Empty;
        // Type.GetType must resolve the name, or a TypeInitializationException is thrown. The type
        // needs a parameterless constructor and must implement IShippingPlugin, or the cast
        // throws.
        var shippingPlugin = (IShippingPlugin)Activator.CreateInstance(Type.GetType(className) ?? throw new TypeInitializationException(className, null));
        var market = _marketService.GetMarket(cart.MarketId);
        // First() throws when the cart has no form or its first form has no shipment. errorMessage
        // is passed by ref but not read afterwards.
        var rate = shippingPlugin?.GetRate(market, shippingMethodId,
            cart.Forms.First().Shipments.First(), ref errorMessage);

        // A null rate makes the method appear with price 0.
        return rate != null ? rate.Money.Amount : decimal.Zero;
    }
}
