// Stand-in for the commerce platform: registers its services with the host, as the platform does
// when a site starts. The payment handlers, one per payment method keyword of commerce-data.json,
// are handed in here.
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Commerce.Order.Internal.DataAccess;
using EPiServer.Web;
using EPiServer.Web.Internal;
using EPiServer.Web.Routing;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Plugins.Payment;
using Mediachase.Commerce.Pricing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class CommercePlatformServiceCollectionExtensions
{
    public static IServiceCollection AddCommercePlatformStandIn(this IServiceCollection services)
    {
        services.AddSingleton<IMarketService, InMemoryMarketService>();
        services.AddSingleton<InMemorySiteDefinitionRepository>();
        services.AddSingleton<ISiteDefinitionRepository>(sp => sp.GetRequiredService<InMemorySiteDefinitionRepository>());
        services.AddSingleton<ISiteDefinitionResolver>(sp => sp.GetRequiredService<InMemorySiteDefinitionRepository>());
        services.AddSingleton<IContentLoader, InMemoryContentLoader>();
        services.AddSingleton<UrlResolver>();
        services.AddSingleton<ReferenceConverter>();
        services.AddSingleton<IRelationRepository, InMemoryRelationRepository>();
        services.AddSingleton<IPriceService, InMemoryPriceService>();
        services.AddSingleton<IPromotionEngine, InMemoryPromotionEngine>();
        services.AddSingleton<IWarehouseRepository, InMemoryWarehouseRepository>();
        services.AddSingleton<IInventoryService, InMemoryInventoryService>();
        services.AddSingleton<IOrderRepository, InMemoryOrderRepository>();
        services.AddSingleton<IOrderSearchService, InMemoryOrderSearchService>();
        services.AddSingleton<IOrderGroupFactory, InMemoryOrderGroupFactory>();
        services.AddSingleton<IOrderGroupCalculator, OrderGroupCalculator>();
        services.AddSingleton<ILineItemValidator, CatalogLineItemValidator>();
        services.AddSingleton<IPlacedPriceProcessor, PriceServicePlacedPriceProcessor>();
        services.AddSingleton<IInventoryProcessor, WarehouseInventoryProcessor>();
        services.AddSingleton<IPaymentProcessor, UnpaidPaymentProcessor>();
        services.AddSingleton<CartMigrator>();
        // Reading CommerceData.Current here loads commerce-data.json while services are being
        // registered, so a missing file fails the host at startup; the platform takes its payment
        // methods from its database instead.
        foreach (var keyword in CommerceData.Current.PaymentMethods.Select(m => m.SystemKeyword).Distinct())
        {
            services.AddSingleton<IPaymentMethod>(new KeywordPaymentMethod(keyword));
        }
        return services;
    }
}
