/*
 * Tests the checkout endpoints on carts made by anonymous sessions. It covers shipping and payment
 * method lookups, adding, moving and deleting shipments, shipping addresses, the shipping method,
 * payments and their totals, notes, and conversion to a purchase order. The last test resolves
 * IPaymentMethodService from the host's DI container and calls it directly. Most tests start from
 * a US cart with one shirt S, which comes to 15 after its promotions.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talrolor.CommerceApi.Features.Checkout.Services;

namespace Talrolor.CommerceApi.Tests;

public class CheckoutTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Id of the express shipping method, priced at 15, that the tests expect in the host's data.
    /// </summary>
    private const string Express = "c1000000-0000-4000-8000-000000000002";
    /// <summary>
    /// Id of the cash-on-delivery payment method used when adding payments.
    /// </summary>
    private const string CashOnDelivery = "d1000000-0000-4000-8000-000000000001";

    /// <summary>
    /// With the default empty id the host assigns one. A different id is used to test that a
    /// changed address is refused.
    /// </summary>
    private static object AddressRequest(string id = "") => new
    {
        address = new
        {
            id,
            firstName = "Ann",
            lastName = "Lee",
            email = "ann@example.com",
            address = new { address1 = "1 Main St", city = "Springfield", postcode = "12345", country = new { code = "USA", name = "United States" } },
            phone = "555-0100"
        }
    };

    /// <summary>
    /// Each call makes a new anonymous session, so carts in different tests never meet.
    /// </summary>
    private async Task<(ApiSession Session, int CartId)> CartWithShirt(string market = "US")
    {
        var session = await ApiSession.Anonymous(factory);
        return (session, await session.CreateCartWithLines(market, new { sku = "SKU-SHIRT-S", qty = 1 }));
    }

    [Fact]
    public async Task ShippingMethods_AreTheActiveOnesForTheCountry_PricedAndSorted()
    {
        var (us, usCart) = await CartWithShirt("US");
        var (uk, ukCart) = await CartWithShirt("UK");

        // The shipping country is given as a three-letter code, like the market's countries.
        var (status, usMethods) = await us.Send(HttpMethod.Post, "/commerceapi/checkout/shippingmethods", new { marketId = "US", shippingCountry = "USA", cartId = usCart });
        var (_, ukMethods) = await uk.Send(HttpMethod.Post, "/commerceapi/checkout/shippingmethods", new { marketId = "UK", shippingCountry = "GBR", cartId = ukCart });

        Assert.Equal(HttpStatusCode.OK, status);
        // Both names and prices are compared in the order the host returns them.
        Assert.Equal([("Express delivery", 15m), ("Standard delivery", 5m)], usMethods.Array("shippingMethods").Select(m => (m.Text("displayName"), m.Decimal("price"))));
        Assert.Equal(["Standard delivery", "Royal Post"], ukMethods.Array("shippingMethods").Select(m => m.Text("displayName")));
        // Checks only the start of className, so anything after the type name is not asserted.
        Assert.StartsWith("Mediachase.Commerce.Orders.BasePriceShippingPlugin", ukMethods.Array("shippingMethods")[0].Text("className"));
    }

    [Fact]
    public async Task PaymentMethods_AreTheActiveOnesOfTheMarketAndLanguage()
    {
        var (session, cartId) = await CartWithShirt();

        // The language is sent as "EN" and is still matched against the English methods.
        var (_, english) = await session.Send(HttpMethod.Post, "/commerceapi/checkout/paymentmethods", new { marketId = "US", languageId = "EN", cartId });
        // For Swedish only cash on delivery is active, and it has a Swedish friendly name.
        var (_, swedish) = await session.Send(HttpMethod.Post, "/commerceapi/checkout/paymentmethods", new { marketId = "US", languageId = "sv", cartId });
        // The DEFAULT market has no credit card method.
        var (_, otherMarket) = await session.Send(HttpMethod.Post, "/commerceapi/checkout/paymentmethods", new { marketId = "DEFAULT", languageId = "en", cartId });

        Assert.Equal(["CreditCard", "CashOnDelivery"], english.Array("paymentMethods").Select(m => m.Text("systemKeyword")));
        Assert.Equal(["Postförskott"], swedish.Array("paymentMethods").Select(m => m.Text("friendlyName")));
        Assert.Equal(["CashOnDelivery"], otherMarket.Array("paymentMethods").Select(m => m.Text("systemKeyword")));
    }

    [Fact]
    public async Task Shipments_AreAdded_LinesMoved_AndShipmentsDeleted()
    {
        var session = await ApiSession.Anonymous(factory);
        var cartId = await session.CreateCartWithLines("US", new { sku = "SKU-SHIRT-S", qty = 1 }, new { sku = "SKU-MUG", qty = 2 });

        // The POST has no body; it adds a second, empty shipment to the first form.
        var (_, added) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/shipping");
        var shipments = added!["cart"]!.Array("forms")[0].Array("shipments");
        var secondId = shipments[1]!["id"]!.GetValue<int>();
        // The SKU in the route is lower case and still finds SKU-MUG, so line matching ignores
        // case here.
        var (_, moved) = await session.Send(HttpMethod.Patch, $"/commerceapi/checkout/{cartId}/lines/sku-mug", new { shipmentId = secondId });
        var (_, deleted) = await session.Send(HttpMethod.Delete, $"/commerceapi/checkout/{cartId}/shipping/{secondId}");

        Assert.Equal(2, shipments.Count);
        // After the move, each shipment holds exactly one line.
        Assert.Equal([["SKU-SHIRT-S"], ["SKU-MUG"]], moved!["cart"]!.Array("forms")[0].Array("shipments").Select(s => s.Array("lines").Select(l => l.Text("sku")).ToList()));
        // Deleting the second shipment also removes the mug line it held.
        Assert.Equal(["SKU-SHIRT-S"], deleted!["cart"].Lines().Select(l => l.Text("sku")));
        Assert.Single(deleted["cart"]!.Array("forms")[0].Array("shipments"));
    }

    [Fact]
    public async Task ShipmentErrors_UnknownShipmentOrLine()
    {
        var (session, cartId) = await CartWithShirt();
        // Getting a cart by id returns an array, so element 0 is the cart. This is its first and
        // only shipment.
        var shipmentId = (await session.Send(HttpMethod.Get, $"/commerceapi/cart/{cartId}")).Body![0]!.Array("forms")[0].Array("shipments")[0]!["id"]!.GetValue<int>();

        // 987654 is taken to be an id that matches no shipment or payment.
        var (_, unknownShipment) = await session.Send(HttpMethod.Patch, $"/commerceapi/checkout/{cartId}/lines/SKU-SHIRT-S", new { shipmentId = 987654 });
        var (_, unknownLine) = await session.Send(HttpMethod.Patch, $"/commerceapi/checkout/{cartId}/lines/NO-SUCH-SKU", new { shipmentId });
        var (_, unknownDelete) = await session.Send(HttpMethod.Delete, $"/commerceapi/checkout/{cartId}/shipping/987654");

        Assert.Equal(["The shipment does not exist."], unknownShipment.ErrorMessages());
        Assert.Equal(["The line does not exist."], unknownLine.ErrorMessages());
        Assert.Equal(["The shipment does not exist."], unknownDelete.ErrorMessages());
    }

    [Fact]
    public async Task ShippingAddress_IsPutOnTheShipment_AndADifferentAddressIdIsRefused()
    {
        var (session, cartId) = await CartWithShirt();
        var (_, added) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/shipping");
        var secondId = added!["cart"]!.Array("forms")[0].Array("shipments")[1]!["id"]!.GetValue<int>();

        // The route without a shipment id sets the first shipment's address; the next route
        // targets the second shipment by id.
        var (_, first) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/address", AddressRequest());
        var (_, second) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/{secondId}/address", AddressRequest());
        // Sends an address id other than the one already on the shipment.
        var (_, different) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/address", AddressRequest("another-id"));

        var shipments = second!["cart"]!.Array("forms")[0].Array("shipments");
        var address = shipments[0]!["shippingAddress"];
        Assert.Equal("Ann", address.Text("firstName"));
        Assert.Equal("Springfield", address!["address"].Text("city"));
        Assert.Equal("USA", address["address"]!["country"].Text("code"));
        // The id is assigned by the host and stays the same across both PUTs.
        Assert.False(string.IsNullOrEmpty(address.Text("id")));
        Assert.Equal(address.Text("id"), first!["cart"]!.Array("forms")[0].Array("shipments")[0]!["shippingAddress"].Text("id"));
        Assert.Equal("Ann", shipments[1]!["shippingAddress"].Text("firstName"));
        // The expected message includes its trailing space, because the comparison is exact.
        Assert.Equal(["The shipping addresses are different "], different.ErrorMessages());
    }

    [Fact]
    public async Task ShippingMethod_NameAndCostShowOnTheShipmentAndInTheTotals_UnknownIsRefused()
    {
        var (session, cartId) = await CartWithShirt();

        var (_, body) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/method", new { methodId = Express });
        var shipmentId = body!["cart"]!.Array("forms")[0].Array("shipments")[0]!["id"]!.GetValue<int>();
        // A random Guid matches no shipping method.
        var (_, unknown) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/{shipmentId}/method", new { methodId = Guid.NewGuid() });

        var shipment = body["cart"]!.Array("forms")[0].Array("shipments")[0];
        Assert.Equal("Express", shipment.Text("shippingMethodName"));
        Assert.Equal(15m, shipment.Decimal("shippingTotal"));
        Assert.Equal(15m, body["cart"].Decimal("shippingTotal"));
        // A shirt S at 20, less 10% and 3, is 15; with shipping, 30.
        Assert.Equal(30m, body["cart"].Decimal("totalPrice"));
        Assert.Equal(["The shipping method is not valid."], unknown.ErrorMessages());
    }

    [Fact]
    public async Task AddPayment_WithTheShippingAddressAsBilling_AuthorizesItsAmount_UnknownMethodIsRefused()
    {
        var (session, cartId) = await CartWithShirt();
        await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/address", AddressRequest());

        // With useShippingAddress the billing address is copied from the shipping address set
        // above.
        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/payment", new { paymentMethodId = CashOnDelivery, amount = 15m, useShippingAddress = true });
        // No address is sent, and the method id matches no method.
        var (_, unknown) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/payment", new { paymentMethodId = Guid.NewGuid(), amount = 15m });

        var form = body!["cart"]!.Array("forms")[0];
        var payment = Assert.Single(form.Array("payments"));
        Assert.Equal("Cash on delivery", payment.Text("paymentMethodName"));
        Assert.Equal(15m, payment.Decimal("amount"));
        // No status was sent, yet the payment is Processed with an Authorization transaction.
        Assert.Equal("Processed", payment.Text("status"));
        Assert.Equal("Authorization", payment.Text("transactionType"));
        Assert.Equal("Ann", payment!["billingAddress"].Text("firstName"));
        // The processed authorization of 15 counts toward the authorized total.
        Assert.Equal(15m, form.Decimal("authorizedPaymentTotal"));
        Assert.Equal(["The payment method does not exist."], unknown.ErrorMessages());
    }

    [Fact]
    public async Task AddPayment_WithItsOwnBillingAddress_AndPendingIsNotAuthorized()
    {
        var (session, cartId) = await CartWithShirt();

        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/payment", new
        {
            paymentMethodId = CashOnDelivery,
            amount = 15m,
            status = "Pending",
            billingAddress = new { firstName = "Bo", address = new { address1 = "9 Side St", country = new { code = "USA", name = "United States" } } }
        });

        var form = body!["cart"]!.Array("forms")[0];
        Assert.Equal("Bo", form.Array("payments")[0]!["billingAddress"].Text("firstName"));
        // A Pending payment adds nothing to the authorized total.
        Assert.Equal(0m, form.Decimal("authorizedPaymentTotal"));
    }

    [Fact]
    public async Task UpdatePayment_ChangesItAndThePaymentTotals_UnknownPaymentIs404()
    {
        var (session, cartId) = await CartWithShirt();
        var (_, added) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/payment", new { paymentMethodId = CashOnDelivery, amount = 15m });
        var paymentId = added!["cart"]!.Array("forms")[0].Array("payments")[0]!["id"]!.GetValue<int>();

        // The field is spelled transactionID, as in the API's JSON.
        var (status, body) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/payment/{paymentId}", new { status = "Failed", transactionID = "T-42", transactionType = "Sale" });
        var (unknownStatus, _) = await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/payment/987654", new { status = "Processed" });

        Assert.Equal(HttpStatusCode.OK, status);
        var payment = body!["cart"]!.Array("forms")[0].Array("payments")[0];
        Assert.Equal(("Failed", "T-42", "Sale"), (payment.Text("status"), payment.Text("transactionID"), payment.Text("transactionType")));
        // Once it is Failed, the payment no longer counts as authorized.
        Assert.Equal(0m, body["cart"]!.Array("forms")[0].Decimal("authorizedPaymentTotal"));
        Assert.Equal(HttpStatusCode.NotFound, unknownStatus);
    }

    [Fact]
    public async Task AddNote_AddsItToTheCart()
    {
        var (session, cartId) = await CartWithShirt();

        var (_, body) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/note", new { title = "Gift", message = "Please wrap it" });
        var (_, second) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/note", new { title = "Door", message = "Leave at the door" });

        var note = Assert.Single(body!["cart"]!.Array("notes"));
        Assert.Equal(("Gift", "Please wrap it"), (note.Text("title"), note.Text("message")));
        // OfType<int> drops notes without an id, so the next check needs two distinct ids that are
        // present.
        var ids = second!["cart"]!.Array("notes").Select(n => n!["id"]?.GetValue<int>()).ToList();
        Assert.Equal(2, ids.OfType<int>().Distinct().Count());
    }

    [Fact]
    public async Task ConvertToPurchaseOrder_GivesTheOrder_AndTheCartIsGone()
    {
        var (session, cartId) = await CartWithShirt();
        await session.Send(HttpMethod.Put, $"/commerceapi/checkout/{cartId}/shipping/method", new { methodId = Express });
        // The note has no title; the order below shows it as "Order Note".
        await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/note", new { message = "Leave at the door" });

        var (status, body) = await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/converttopo");

        Assert.Equal(HttpStatusCode.OK, status);
        var order = body!["order"];
        Assert.StartsWith("PO", order.Text("orderNumber"));
        // The order gets an id of its own, separate from the cart id.
        Assert.NotEqual(cartId, order!["id"]!.GetValue<int>());
        Assert.Equal(["SKU-SHIRT-S"], order.Lines().Select(l => l.Text("sku")));
        // 15 for the shirt plus 15 for express shipping.
        Assert.Equal(30m, order.Decimal("totalPrice"));
        Assert.Equal("Order Note", Assert.Single(order.Array("notes")).Text("title"));
        // After conversion the cart id no longer exists, so adding a note gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await session.Send(HttpMethod.Post, $"/commerceapi/checkout/{cartId}/note", new { message = "x" })).Status);
    }

    [Fact]
    public void GetPaymentMethod_ByKeyMarketAndLanguage_FindsTheMethod()
    {
        var service = factory.Services.CreateScope().ServiceProvider.GetRequiredService<IPaymentMethodService>();

        var method = service.GetPaymentMethod("CashOnDelivery", "US", "sv");

        // The Swedish variant of cash on delivery has its own id, not the one the payment requests
        // use.
        Assert.Equal(Guid.Parse("d1000000-0000-4000-8000-000000000004"), method.PaymentMethodId);
        // CreditCard is not offered in DEFAULT, so the lookup returns null instead of throwing.
        Assert.Null(service.GetPaymentMethod("CreditCard", "DEFAULT", "en"));
    }
}
