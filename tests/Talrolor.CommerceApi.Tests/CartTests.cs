/*
 * Tests the cart endpoints, using anonymous sessions except for one signed-in session. It covers
 * creating, reading and deleting carts, refusing other customers, adding, updating and deleting
 * lines with validation, coupons, promotions and price-group prices. The expected figures come
 * from the host's seeded catalogue: the shirts list at 20, a mug at 8, the campaigns seen below,
 * and a stock of 3 for shirt M.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Talrolor.CommerceApi.Tests;

public class CartTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    [Fact]
    public async Task CreateCart_Gives201WithLocation_AndTheSameNameGivesTheSameCart()
    {
        var session = await ApiSession.Anonymous(factory);
        var request = new { id = 0, name = "Default", market = "UK", currency = "GBP" };

        // Uses PostAsync directly, because Send does not return headers and the Location header is
        // needed here.
        var response = await session.Client.PostAsync("/commerceapi/cart", System.Net.Http.Json.JsonContent.Create(request));
        // Posting the same name again is expected to give back the existing cart, still with 201.
        var (againStatus, again) = await session.Send(HttpMethod.Post, "/commerceapi/cart", request);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var id = again!["id"]!.GetValue<int>();
        // The Location of the first response is compared with the id of the second response, which
        // proves both calls gave one cart.
        Assert.Equal($"/commerceapi/cart/{id}", response.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Created, againStatus);
        Assert.Equal("UK", again.Text("market"));
        // The currency symbol comes from the GBP currency sent in the request.
        Assert.Equal("£", again!["currency"].Text("symbol"));
        Assert.Single(again.Array("forms")[0].Array("shipments"));
    }

    [Fact]
    public async Task GetCarts_ListsTheCustomersCarts_AndOneById_UnknownIdIs404()
    {
        var session = await ApiSession.Anonymous(factory);
        // Asked before any cart exists, so an unknown id gives 404 rather than an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await session.Send(HttpMethod.Get, "/commerceapi/cart/12345")).Status);
        var first = await session.CreateCart(name: "First");
        var second = await session.CreateCart(name: "Second");

        var (_, all) = await session.Send(HttpMethod.Get, "/commerceapi/cart");
        var (_, one) = await session.Send(HttpMethod.Get, $"/commerceapi/cart/{second}");

        // Sorted before comparing, because the listing order of carts is not fixed.
        Assert.Equal([first, second], all!.AsArray().Select(c => c!["id"]!.GetValue<int>()).Order());
        // Getting one cart by id still returns an array, here with a single element.
        Assert.Equal(second, Assert.Single(one!.AsArray())!["id"]!.GetValue<int>());
    }

    [Fact]
    public async Task DeleteCart_Gives204_AndTheCartIsGone()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCart();

        var (status, _) = await session.Send(HttpMethod.Delete, $"/commerceapi/cart/{cartId}");

        Assert.Equal(HttpStatusCode.NoContent, status);
        // A second delete of the same cart gives 404, and the list is then empty.
        Assert.Equal(HttpStatusCode.NotFound, (await session.Send(HttpMethod.Delete, $"/commerceapi/cart/{cartId}")).Status);
        Assert.Empty((await session.Send(HttpMethod.Get, "/commerceapi/cart")).Body!.AsArray());
    }

    [Fact]
    public async Task AnotherCustomersCart_Is401_AndLeftAsItWas()
    {
        var owner = await ApiSession.Anonymous(factory);
        var cartId = await owner.CreateCart();
        var other = await ApiSession.Anonymous(factory);

        // Changing lines, adding a coupon and deleting the cart all give 401 for the other
        // customer. The owner's GET afterwards still finds the cart.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[] { new { sku = "SKU-SHIRT-S", qty = 1 } })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/coupon", new { couponCode = "SAVE10" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.Send(HttpMethod.Delete, $"/commerceapi/cart/{cartId}")).Status);
        Assert.Single((await owner.Send(HttpMethod.Get, $"/commerceapi/cart/{cartId}")).Body!.AsArray());
    }

    [Fact]
    public async Task AddLines_PricesTheLineWithTotalsAndImage_AddsToTheSameSku_SkipsUnknownSkus()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCart();

        // The same SKU appears twice, with an unknown SKU between them.
        var (status, body) = await session.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[]
        {
            new { sku = "SKU-SHIRT-M", qty = 1 }, new { sku = "NO-SUCH-SKU", qty = 1 }, new { sku = "SKU-SHIRT-M", qty = 1 }
        });

        Assert.Equal(HttpStatusCode.Created, status);
        // The unknown SKU is dropped without an error, so hasErrors stays false.
        Assert.False(body!["hasErrors"]!.GetValue<bool>());
        var line = Assert.Single(body["cart"].Lines());
        Assert.Equal("SKU-SHIRT-M", line.Text("sku"));
        Assert.Equal("Classic shirt M", line.Text("displayName"));
        // The two requests for SKU-SHIRT-M are merged into one line with 1 + 1 = 2.
        Assert.Equal(2, line.Decimal("qty"));
        Assert.Equal(20m, line.Decimal("placedPrice"));
        Assert.Equal(4m, line.Decimal("entryDiscount"));
        // 2 x 20 = 40, less the entry discount of 4, gives 36.
        Assert.Equal(36m, line.Decimal("totalPrice"));
        // The entry's first media item is a document, so its first image is the second item.
        Assert.Equal("https://www.example.com/globalassets/shirt-back.jpg?width=150", line.Text("imageUrl"));
        // With no tax or shipping, the cart total equals the single line total.
        Assert.Equal(36m, body["cart"].Decimal("totalPrice"));
    }

    [Fact]
    public async Task AddLines_AboveStock_IsCappedAndReported()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCart();

        // Asks for 5 when 3 are in stock.
        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[] { new { sku = "SKU-SHIRT-M", qty = 5 } });

        Assert.True(body!["hasErrors"]!.GetValue<bool>());
        Assert.Equal(3, body["cart"].Line("SKU-SHIRT-M").Decimal("qty"));
        var error = Assert.Single(body.Array("errors"));
        Assert.Equal("SKU-SHIRT-M", error.Text("sku"));
        // The line stays, adjusted down to 3 and reported as an error for its SKU.
        Assert.Equal(["The quantity has been adjusted to the available quantity."], body.ErrorMessages());
    }

    [Fact]
    public async Task UpdateLines_SetsQuantities_AndZeroRemovesTheLine()
    {
        var session = await ApiSession.Anonymous(factory);
        // Starts with shirt S at 5 and the mug at 4.
        var cartId = await session.CreateCartWithLines("US", new { sku = "SKU-SHIRT-S", qty = 5 }, new { sku = "SKU-MUG", qty = 4 });

        // A PUT sets absolute quantities; a quantity of 0 removes the mug line.
        var (status, body) = await session.Send(HttpMethod.Put, $"/commerceapi/cart/{cartId}/lines", new[] { new { sku = "SKU-SHIRT-S", qty = 1 }, new { sku = "SKU-MUG", qty = 0 } });

        Assert.Equal(HttpStatusCode.OK, status);
        var line = Assert.Single(body!["cart"].Lines());
        Assert.Equal(1, line.Decimal("qty"));
    }

    [Fact]
    public async Task DeleteLine_RemovesTheLine()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCartWithLines("US", new { sku = "SKU-SHIRT-S", qty = 1 }, new { sku = "SKU-MUG", qty = 2 });

        // The SKU to delete is given in the route.
        var (status, body) = await session.Send(HttpMethod.Delete, $"/commerceapi/cart/{cartId}/lines/SKU-MUG");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(["SKU-SHIRT-S"], body!["cart"].Lines().Select(l => l.Text("sku")));
        // Reading the cart again shows that the deletion was saved, not just returned.
        Assert.Equal(["SKU-SHIRT-S"], (await session.Send(HttpMethod.Get, $"/commerceapi/cart/{cartId}")).Body![0].Lines().Select(l => l.Text("sku")));
    }

    [Fact]
    public async Task AddCoupon_LowersTheTotal_AndRemoveCouponTakesItOff()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCartWithLines("US", new { sku = "SKU-MUG", qty = 5 });

        // Sent in lower case; the cart stores and reports the code in the form it was sent.
        var (_, added) = await session.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/coupon", new { couponCode = "save10" });
        var (_, removed) = await session.Send(HttpMethod.Delete, $"/commerceapi/cart/{cartId}/coupon/save10");

        Assert.False(added!["hasErrors"]!.GetValue<bool>());
        var cart = added["cart"];
        // 5 mugs at 8 make 40; a 10% order discount of 4 gives 36.
        Assert.Equal(40m, cart.Decimal("subTotalPrice"));
        Assert.Equal(4m, cart.Decimal("orderDiscountTotal"));
        Assert.Equal(36m, cart.Decimal("totalPrice"));
        var form = cart.Array("forms")[0];
        Assert.Equal(["save10"], form.Array("coupons").Select(c => c!.GetValue<string>()));
        var promotion = Assert.Single(form.Array("promotions"));
        Assert.Equal("save10", promotion.Text("couponCode"));
        Assert.Equal("Order", promotion.Text("discountType"));
        Assert.Equal(4m, promotion.Decimal("savedAmount"));
        // Removing the coupon gives the total back as 40 and clears both the coupons and the
        // promotions.
        Assert.Equal(40m, removed!["cart"].Decimal("totalPrice"));
        Assert.Empty(removed["cart"].Array("forms")[0].Array("coupons"));
        Assert.Empty(removed["cart"].Array("forms")[0].Array("promotions"));
    }

    [Fact]
    public async Task AddCoupon_Rejections()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCartWithLines("US", new { sku = "SKU-MUG", qty = 2 });
        var url = $"/commerceapi/cart/{cartId}/coupon";

        var (_, unknown) = await session.Send(HttpMethod.Post, url, new { couponCode = "NOSUCHCODE" });
        // HAT5 belongs to a promotion on hats, and the cart holds no hat.
        var (_, notApplying) = await session.Send(HttpMethod.Post, url, new { couponCode = "HAT5" });
        // An empty code is refused as a bad request, not reported in the cart's error list.
        var (emptyStatus, _) = await session.Send(HttpMethod.Post, url, new { couponCode = "" });
        // The first SAVE10 is added, so the next one is a duplicate.
        await session.Send(HttpMethod.Post, url, new { couponCode = "SAVE10" });
        var (_, twice) = await session.Send(HttpMethod.Post, url, new { couponCode = "SAVE10" });

        Assert.Equal(["The coupon code isn't valid"], unknown.ErrorMessages());
        // An unknown code is not stored on the form.
        Assert.Empty(unknown!["cart"]!.Array("forms")[0].Array("coupons"));
        Assert.Equal(["The coupon code isn't valid"], notApplying.ErrorMessages());
        Assert.Equal(HttpStatusCode.BadRequest, emptyStatus);
        Assert.Equal(["The coupon has already been added."], twice.ErrorMessages());
    }

    [Fact]
    public async Task LineValidation_RemovesOrAdjustsLines_WithTheirIssues()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCart("US");

        // The inline comments give the seeded rule that each SKU breaks.
        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[]
        {
            new { sku = "SKU-MUG", qty = 1 },        // below its minimum of 2
            new { sku = "SKU-SHIRT-S", qty = 12 },   // above its maximum of 10
            new { sku = "SKU-HAT", qty = 1 },        // not sold in the US market
            new { sku = "SKU-SAMPLE", qty = 1 },     // no price
            new { sku = "SKU-SHIRT-L", qty = 1 }     // none in stock
        });

        var cart = body!["cart"];
        // Sorted, because the order of lines is not asserted. Only the two adjusted lines remain.
        Assert.Equal(["SKU-MUG", "SKU-SHIRT-S"], cart.Lines().Select(l => l.Text("sku")).Order());
        Assert.Equal(2, cart.Line("SKU-MUG").Decimal("qty"));
        Assert.Equal(10, cart.Line("SKU-SHIRT-S").Decimal("qty"));
        // ToDictionary throws on a repeated SKU and Single throws unless there is exactly one
        // message, so this also checks one error per SKU.
        var errors = body.Array("errors").ToDictionary(e => e.Text("sku")!, e => e.Array("message").Select(m => m!.GetValue<string>()).Single());
        Assert.Equal("The quantity has been adjusted to the minimum quantity.", errors["SKU-MUG"]);
        Assert.Equal("The quantity has been adjusted to the maximum quantity.", errors["SKU-SHIRT-S"]);
        Assert.Equal("The line item has been removed due to not available in market.", errors["SKU-HAT"]);
        Assert.Equal("The line item has been removed due to invalid price.", errors["SKU-SAMPLE"]);
        Assert.Equal("The line item has been removed due to insufficient quantity in inventory.", errors["SKU-SHIRT-L"]);
    }

    [Fact]
    public async Task Promotions_StackOnEntries_SkipExpiredOnes_AndTotalTheCart()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCart("US");

        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[] { new { sku = "SKU-SHIRT-S", qty = 2 }, new { sku = "SKU-MUG", qty = 3 } });

        var cart = body!["cart"];
        // Shirt S: 2 x 20 = 40, less 10% (4), less 3 a shirt (6). The mug's half-price campaign has ended.
        Assert.Equal(10m, cart.Line("SKU-SHIRT-S").Decimal("entryDiscount"));
        // The mug line has no discount, because its campaign has ended.
        Assert.Equal(0m, cart.Line("SKU-MUG").Decimal("entryDiscount"));
        // Only the two shirt promotions are listed, in this order.
        Assert.Equal(["Shirts 10% off", "Small shirt 3 off"], cart.Array("forms")[0].Array("promotions").Select(p => p.Text("name")));
        // Shirt S comes to 40 less 10 = 30, and 3 mugs at 8 come to 24, so the sum is 54.
        Assert.Equal(54m, cart.Decimal("subTotalPrice"));
        Assert.Equal(0m, cart.Decimal("taxTotal"));
        Assert.Equal(0m, cart.Decimal("shippingTotal"));
        Assert.Equal(54m, cart.Decimal("totalPrice"));
    }

    [Fact]
    public async Task PlacedPrice_IsTheOwnersPriceGroupPrice_WhereLower()
    {
        // The data's contact is registered already; signing in gives its context.
        var vip = await ApiSession.SignedIn(factory, "vip@example.com");
        // A unique name is needed because the vip contact is shared by every run, and posting an
        // existing name would return that customer's old cart with its lines.
        var cartId = await vip.CreateCart("US", name: Guid.NewGuid().ToString());

        var (_, body) = await vip.Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", new[] { new { sku = "SKU-SHIRT-S", qty = 1 }, new { sku = "SKU-SHIRT-M", qty = 1 } });

        // Shirt S has a lower price of 17 in the contact's price group. Shirt M stays at its list
        // price of 20.
        Assert.Equal(17m, body!["cart"].Line("SKU-SHIRT-S").Decimal("placedPrice"));
        Assert.Equal(20m, body["cart"].Line("SKU-SHIRT-M").Decimal("placedPrice"));
    }
}
