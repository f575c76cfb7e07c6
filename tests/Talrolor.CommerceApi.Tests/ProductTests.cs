/*
 * Checks the product inventory-and-pricing endpoint and the product image service against seeded
 * catalog data. Posting a market and currency, and optionally a warehouse, to
 * /commerceapi/product/{code} returns, per variant SKU, quantity limits, a price per currency with
 * its best discount, and stock records. The tests pin the price rules with concrete numbers: sales
 * against list prices, price groups, percentage against fixed discounts, and whose end date
 * applies. The image test resolves catalog services from the host directly and compares absolute
 * and relative URLs by overriding one configuration key.
 */
using System.Net;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using Mediachase.Commerce.Catalog;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrolor.CommerceApi.Infrastructure.Services;

namespace Talrolor.CommerceApi.Tests;

/// <summary>
/// Shares one host across the class; every test reads the same seeded P-SHIRT product.
/// </summary>
public class ProductTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    [Fact]
    public async Task InventoryPricing_GivesEachVariantsQuantitiesPricesDiscountAndDefaultStock()
    {
        var session = await ApiSession.Anonymous(factory);

        // No warehouse is sent, so the records come from the warehouse the response names as
        // default.
        var (status, body) = await session.Send(HttpMethod.Post, "/commerceapi/product/P-SHIRT", new { marketId = "US", currencyCode = "USD" });

        Assert.Equal(HttpStatusCode.OK, status);
        // Each variant comes back once, keyed by SKU here for lookup.
        var skus = body.Array("skuWithPriceAndInventory").ToDictionary(s => s.Text("sku")!);
        Assert.Equal(["SKU-SHIRT-S", "SKU-SHIRT-M", "SKU-SHIRT-L"], skus.Keys);
        var small = skus["SKU-SHIRT-S"];
        // With no warehouse named the response reports "default", and the small size allows
        // quantities from 1 to 10.
        Assert.Equal((1m, 10m, "default"), (small.Decimal("minQuantity"), small.Decimal("maxQuantity"), small.Text("warehouse")));
        // Only the all-customers price is a sales price; of the list prices, 25 is the base tier and 23 starts at 10.
        var pricing = Assert.Single(small.Array("pricing"));
        Assert.Equal(("USD", "$", 20m, 25m), (pricing.Text("currencyCode"), pricing.Text("currencySymbol"), pricing.Decimal("salesPrice"), pricing.Decimal("listPrice")));
        // Of 10% off (18) and 3 off (17) the lower wins; its own end date counts, as it does not use the campaign's.
        var discount = pricing!["discount"];
        Assert.Equal((17m, "Small shirt 3 off", "2098-06-30T00:00:00Z"), (discount.Decimal("price"), discount.Text("description"), discount.Text("expiryDate")));
        var stock = Assert.Single(small.Array("inventory"));
        // 100 can be bought, backorder is allowed and preorder is not.
        Assert.Equal((100m, true, false), (stock.Decimal("purchaseAvailableQuantity"), stock!["canBackorder"]!.GetValue<bool>(), stock["canPreorder"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task InventoryPricing_ListPriceFallsBackToTheSalesPrice_CampaignDatesEndTheDiscount_PreorderOpens()
    {
        var session = await ApiSession.Anonymous(factory);

        var (_, body) = await session.Send(HttpMethod.Post, "/commerceapi/product/P-SHIRT", new { marketId = "US", currencyCode = "USD" });

        // The large size has no list price of its own, so listPrice repeats its sales price of 22.
        var large = body.Array("skuWithPriceAndInventory").Single(s => s.Text("sku") == "SKU-SHIRT-L");
        var pricing = Assert.Single(large.Array("pricing"));
        Assert.Equal((22m, 22m), (pricing.Decimal("salesPrice"), pricing.Decimal("listPrice")));
        // Only the campaign's 10% applies here: 10% of 22 is 19.8, and the discount's expiry is
        // the campaign's end.
        Assert.Equal((19.8m, "10% off all shirts", "2099-01-31T00:00:00Z"), (pricing!["discount"].Decimal("price"), pricing["discount"].Text("description"), pricing["discount"].Text("expiryDate")));
        // Preorder is open for this size, unlike the small one.
        Assert.True(Assert.Single(large.Array("inventory"))!["canPreorder"]!.GetValue<bool>());
    }

    [Fact]
    public async Task InventoryPricing_ForAWarehouse_GivesThatWarehousesRecords()
    {
        var session = await ApiSession.Anonymous(factory);

        // Naming a warehouse limits the inventory to that warehouse's records.
        var (_, body) = await session.Send(HttpMethod.Post, "/commerceapi/product/P-SHIRT", new { marketId = "US", currencyCode = "USD", warehouse = "stockholm" });

        var skus = body.Array("skuWithPriceAndInventory").ToDictionary(s => s.Text("sku")!);
        Assert.All(skus.Values, s => Assert.Equal("stockholm", s.Text("warehouse")));
        Assert.Equal(7m, Assert.Single(skus["SKU-SHIRT-S"].Array("inventory")).Decimal("purchaseAvailableQuantity"));
        // A SKU with no record there gets an empty inventory list, not an error or a default
        // record.
        Assert.Empty(skus["SKU-SHIRT-M"].Array("inventory"));
    }

    [Fact]
    public async Task InventoryPricing_ForAContactWithAPriceGroup_GivesTheGroupsPrice()
    {
        // This signed-in contact belongs to a price group.
        var session = await ApiSession.SignedIn(factory, "vip@example.com");

        var (_, body) = await session.Send(HttpMethod.Post, "/commerceapi/product/P-SHIRT", new { marketId = "US", currencyCode = "USD" });

        var small = body.Array("skuWithPriceAndInventory").Single(s => s.Text("sku") == "SKU-SHIRT-S");
        // The group's 17 replaces the all-customers 20, leaving a single pricing entry.
        Assert.Equal([17m], small.Array("pricing").Select(p => p.Decimal("salesPrice")));
    }

    [Fact]
    public async Task InventoryPricing_UnknownProductIs404_UnknownMarketIs400()
    {
        var session = await ApiSession.Anonymous(factory);

        var (status, _) = await session.Send(HttpMethod.Post, "/commerceapi/product/NO-SUCH-PRODUCT", new { marketId = "US", currencyCode = "USD" });
        // A known product with an unknown market is a bad request, set apart from the 404 for an
        // unknown product.
        var (marketStatus, _) = await session.Send(HttpMethod.Post, "/commerceapi/product/P-SHIRT", new { marketId = "NO-SUCH-MARKET", currencyCode = "USD" });

        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal(HttpStatusCode.BadRequest, marketStatus);
    }

    /// <summary>
    /// Resolves catalog services outside any request: opens a DI scope, turns the product code into
    /// a content link, loads the entry and asks IProductImageService for its image URLs.
    /// </summary>
    private static List<string> ImagesOf(WebApplicationFactory<Program> host, string code)
    {
        var services = host.Services.CreateScope().ServiceProvider;
        var link = services.GetRequiredService<ReferenceConverter>().GetContentLink(code);
        var entry = services.GetRequiredService<IContentLoader>().Get<EntryContentBase>(link);
        return services.GetRequiredService<IProductImageService>().GetImages(entry).ToList();
    }

    [Fact]
    public void GetImages_GivesEveryImageOfTheEntry_AbsoluteWhenAsked()
    {
        // WithWebHostBuilder makes a second host whose in-memory setting turns CreateAbsoluteUrls
        // off, while the class fixture keeps its own configuration.
        var relativeHost = factory.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(new Dictionary<string, string?> { ["TalrolorCommerceApi:CreateAbsoluteUrls"] = "false" })));

        // The product's third media item is a document, which is not an image.
        Assert.Equal(["https://www.example.com/globalassets/shirt-front.jpg?width=150", "https://www.example.com/globalassets/shirt-back.jpg?width=150"], ImagesOf(factory, "P-SHIRT"));
        // The same images in the same order and with the same query string, but as paths without
        // scheme and host.
        Assert.Equal(["/globalassets/shirt-front.jpg?width=150", "/globalassets/shirt-back.jpg?width=150"], ImagesOf(relativeHost, "P-SHIRT"));
    }
}
