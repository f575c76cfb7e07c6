/*
 * Exercises the customer endpoints end to end through an in-process host, using ApiSession to sign
 * in, stay anonymous or register, and to send JSON and read the JSON reply. Most tests make fresh
 * emails with ApiSession.NewEmail so contacts saved by one test don't clash with another's; the
 * details test signs in as a fixed contact whose id and name it checks. The tests cover
 * registration, customer context, details, updates, addresses and moving anonymous carts to a
 * signed-in customer, mostly through status codes and fields of the returned customer.
 */
using System.Net;
using System.Net.Http.Json;
using Mediachase.Commerce.Core;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Talrolor.CommerceApi.Tests;

/// <summary>
/// The factory is a class fixture, so one host serves every test here and contacts, addresses and
/// carts made by one test stay visible to the others.
/// </summary>
public class CustomerTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Body for POST /commerceapi/customer; only the email varies, so a test can send the signed-in
    /// email or deliberately a different one.
    /// </summary>
    private static object Registration(string email) => new { email, fullName = "Ann Lee", firstName = "Ann", lastName = "Lee" };

    /// <summary>
    /// Address body in the shape the addresses endpoint takes and returns; the tests pass an empty
    /// id when adding and the saved id when updating, and calling it with no types sends an empty
    /// addressTypes list.
    /// </summary>
    private static object HomeAddress(string id = "", params string[] addressTypes) => new
    {
        id,
        name = "Home",
        firstName = "Ann",
        lastName = "Lee",
        address = new { address1 = "2 High St", city = "Leeds", country = new { code = "GBR", name = "United Kingdom" } },
        addressTypes
    };

    [Fact]
    public async Task Register_GivesTheNewCustomer_TwiceIs409_AnotherEmailOrAnonymousIs400()
    {
        var email = ApiSession.NewEmail();
        // Signed in without registering, so the identity exists but no contact is saved for it
        // yet.
        var session = await ApiSession.SignedIn(factory, email, register: false);
        var anonymous = await ApiSession.Anonymous(factory);

        // Sent before the real registration, so the mismatched email is judged on its own and not
        // against an existing contact; it must come back 400, not 409.
        var (otherEmailStatus, _) = await session.Send(HttpMethod.Post, "/commerceapi/customer", Registration(ApiSession.NewEmail()));
        var (status, body) = await session.Send(HttpMethod.Post, "/commerceapi/customer", Registration(email));
        // The same email a second time meets the contact just created and gets 409.
        var (againStatus, _) = await session.Send(HttpMethod.Post, "/commerceapi/customer", Registration(email));
        // A valid body from an anonymous session still gets 400, so registering needs a signed-in
        // identity.
        var (anonymousStatus, _) = await anonymous.Send(HttpMethod.Post, "/commerceapi/customer", Registration(email));

        Assert.Equal(HttpStatusCode.OK, status);
        var customer = body!["customer"];
        Assert.Equal(email, customer.Text("email"));
        Assert.Equal("Ann", customer.Text("firstName"));
        // The id must parse as a Guid and be non-empty, meaning the server assigned one.
        Assert.NotEqual(Guid.Empty, Guid.Parse(customer.Text("id")!));
        Assert.Equal(HttpStatusCode.BadRequest, otherEmailStatus);
        Assert.Equal(HttpStatusCode.Conflict, againStatus);
        Assert.Equal(HttpStatusCode.BadRequest, anonymousStatus);
    }

    [Fact]
    public async Task CustomerContext_ForASignedInContact_IsNotAnonymous_UnknownEmailIs403()
    {
        var email = ApiSession.NewEmail();
        var session = await ApiSession.SignedIn(factory, email);
        // A valid sign-in with no contact behind it, which customercontext answers with 403.
        var stranger = await ApiSession.SignedIn(factory, ApiSession.NewEmail(), register: false);

        var (_, body) = await session.Send(HttpMethod.Get, "/commerceapi/authentication/customercontext");
        var (strangerStatus, _) = await stranger.Send(HttpMethod.Get, "/commerceapi/authentication/customercontext");

        Assert.False(body!["isAnonymous"]!.GetValue<bool>());
        var (_, details) = await session.Send(HttpMethod.Get, "/commerceapi/customer");
        Assert.Equal(email, details!["customer"].Text("email"));
        Assert.Equal(HttpStatusCode.Forbidden, strangerStatus);
    }

    [Fact]
    public async Task Details_ForTheContext_AnonymousIs400_AnotherEmailsContextIs401_RemovedContactIs404()
    {
        // Signs in as the fixed contact whose stored id and full name are checked below.
        var session = await ApiSession.SignedIn(factory, "vip@example.com");
        var anonymous = await ApiSession.Anonymous(factory);
        var other = await ApiSession.SignedIn(factory, ApiSession.NewEmail(), register: false);
        // Sends the first session's customer context header from a different signed-in email; the
        // server must refuse it with 401 rather than serve that customer's details.
        other.Client.DefaultRequestHeaders.Add("X-Customer-Context", session.CustomerContext);
        var removedEmail = ApiSession.NewEmail();
        var removed = await ApiSession.SignedIn(factory, removedEmail);
        // Deletes the contact straight from the shared store while holding its SyncRoot, so this
        // session stays signed in but finds no contact and gets 404.
        lock (CommerceData.Current.SyncRoot) CommerceData.Current.SavedContacts.RemoveAll(c => c.Email == removedEmail);

        var (status, body) = await session.Send(HttpMethod.Get, "/commerceapi/customer");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(("e1000000-0000-4000-8000-000000000001", "Vera Important"), (body!["customer"].Text("id"), body["customer"].Text("fullName")));
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.Send(HttpMethod.Get, "/commerceapi/customer")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.Send(HttpMethod.Get, "/commerceapi/customer")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await removed.Send(HttpMethod.Get, "/commerceapi/customer")).Status);
    }

    [Fact]
    public async Task Update_ChangesTheDetails_AndTheOrganisation_AnotherCustomersIdIs400()
    {
        var email = ApiSession.NewEmail();
        var session = await ApiSession.SignedIn(factory, email);
        // The server-assigned id is read first, as each PUT body carries the caller's own id.
        var id = (await session.Send(HttpMethod.Get, "/commerceapi/customer")).Body!["customer"].Text("id");

        var (status, _) = await session.Send(HttpMethod.Put, "/commerceapi/customer", new { id, email, fullName = "Ann Smith", firstName = "Ann", lastName = "Smith" });
        // The same session sends the fixed contact's id; updating another customer is refused with
        // 400.
        var (otherStatus, _) = await session.Send(HttpMethod.Put, "/commerceapi/customer", new { id = "e1000000-0000-4000-8000-000000000001", email, fullName = "x", firstName = "x", lastName = "x" });
        const string organisation = "f1000000-0000-4000-8000-000000000001";
        // Adds parentOrganisationId; the reply returns the customer with the new parent.
        var (organisationStatus, moved) = await session.Send(HttpMethod.Put, "/commerceapi/customer", new { id, email, fullName = "Ann Smith", firstName = "Ann", lastName = "Smith", parentOrganisationId = organisation });

        Assert.Equal(HttpStatusCode.OK, status);
        // A fresh GET checks the stored contact, not just the PUT reply.
        Assert.Equal("Smith", (await session.Send(HttpMethod.Get, "/commerceapi/customer")).Body!["customer"].Text("lastName"));
        Assert.Equal((HttpStatusCode.OK, organisation), (organisationStatus, moved!["customer"].Text("parentOrganisationId")));
        Assert.Equal(HttpStatusCode.BadRequest, otherStatus);
    }

    [Fact]
    public async Task Addresses_AreAddedUpdatedAndDeleted_WithTheirTypes_AnUnknownTypeIsNotSaved()
    {
        var session = await ApiSession.SignedIn(factory, ApiSession.NewEmail());
        const string url = "/commerceapi/customer/addresses";

        // Every call on this URL returns the whole address list under customerAddresses, so each
        // response shows the state after that call.
        var (_, empty) = await session.Send(HttpMethod.Get, url);
        var (_, added) = await session.Send(HttpMethod.Post, url, HomeAddress("", "Shipping", "Billing"));
        // The session is new and has no other address, so index 0 is the one just added.
        var id = added.Array("customerAddresses")[0].Text("id")!;
        // The PUT replaces the types: two sent on add and one on update leaves only Billing.
        var (_, updated) = await session.Send(HttpMethod.Put, url, HomeAddress(id, "Billing"));
        var (_, listed) = await session.Send(HttpMethod.Get, url);
        var (_, deleted) = await session.Send(HttpMethod.Delete, $"{url}/{id}");
        // Lower-case "shipping" is posted through the raw client and only its status is kept.
        var unknownTypeStatus = (await session.Client.PostAsJsonAsync(url, HomeAddress("", "shipping"))).StatusCode;
        // Posted after the delete and the failed post, so a single address in this reply shows the
        // failed post added none.
        var (_, untyped) = await session.Send(HttpMethod.Post, url, HomeAddress(""));

        Assert.Empty(empty.Array("customerAddresses"));
        // Types come back in the order they were sent.
        Assert.Equal(["Shipping", "Billing"], added.Array("customerAddresses")[0].Array("addressTypes").Select(t => t!.GetValue<string>()));
        Assert.Equal("Leeds", added.Array("customerAddresses")[0]!["address"].Text("city"));
        Assert.Equal(["Billing"], updated.Array("customerAddresses")[0].Array("addressTypes").Select(t => t!.GetValue<string>()));
        Assert.Equal(id, Assert.Single(listed.Array("customerAddresses")).Text("id"));
        Assert.Empty(deleted.Array("customerAddresses"));
        // A type name that isn't one fails and saves nothing; no types at all is an address without a type.
        Assert.NotEqual(HttpStatusCode.OK, unknownTypeStatus);
        Assert.Empty(Assert.Single(untyped.Array("customerAddresses")).Array("addressTypes"));
    }

    [Fact]
    public async Task MigrateCarts_MovesTheAnonymousCartsToTheCustomer_NoAnonymousIdIs400()
    {
        var anonymousId = Guid.NewGuid();
        // Anonymous session bound to a known id, so the same id can be named in the migrate body.
        var anonymous = await ApiSession.Anonymous(factory, anonymousId);
        var cartId = await anonymous.CreateCart(name: "Before sign-in");
        var session = await ApiSession.SignedIn(factory, ApiSession.NewEmail());

        // An empty body carries no anonymousId and gets 400.
        var (noIdStatus, _) = await session.Send(HttpMethod.Post, "/commerceapi/cart/migrate", new { });
        // With the id the carts move, and the reply is 204 with no body.
        var (status, _) = await session.Send(HttpMethod.Post, "/commerceapi/cart/migrate", new { anonymousId });

        Assert.Equal(HttpStatusCode.BadRequest, noIdStatus);
        Assert.Equal(HttpStatusCode.NoContent, status);
        // The customer is new, so after migration its only cart is the one made before sign-in,
        // and the anonymous session is left with none.
        Assert.Equal([cartId], (await session.Send(HttpMethod.Get, "/commerceapi/cart")).Body!.AsArray().Select(c => c!["id"]!.GetValue<int>()));
        Assert.Empty((await anonymous.Send(HttpMethod.Get, "/commerceapi/cart")).Body!.AsArray());
    }
}
