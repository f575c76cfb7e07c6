/*
 * Tests the anonymous token endpoint, the customer context endpoint, the X-Customer-Context header
 * checks and the market endpoints. All tests in the class share one host through IClassFixture, so
 * each test makes its own sessions with fresh ids.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talrolor.CommerceApi.Features.Authentication;

namespace Talrolor.CommerceApi.Tests;

public class AuthenticationAndMarketTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// A null key leaves out the X-Auth-Key header. The anonymous id is taken as a string so that a
    /// value that is not a Guid can be sent.
    /// </summary>
    private async Task<HttpResponseMessage> RequestToken(string? key, string? anonymousId = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/commerceapi/authentication") { Content = JsonContent.Create(new { anonymousId = anonymousId ?? Guid.NewGuid().ToString() }) };
        if (key is not null) request.Headers.Add("X-Auth-Key", key);
        return await factory.CreateClient().SendAsync(request);
    }

    [Fact]
    public async Task AnonymousToken_GivesAccessTokenAndExpiry()
    {
        var token = await (await RequestToken(ApiSession.AuthorizationKey)).Content.ReadFromJsonAsync<JsonObject>();

        Assert.False(string.IsNullOrEmpty(token.Text("accessToken")));
        // The token lifetime is 3600 seconds, one hour.
        Assert.Equal(3600, token!["expiresIn"]!.GetValue<int>());
        // Text returns null for an absent field, so comparing with string.Empty checks that
        // refreshToken is present and empty.
        Assert.Equal(string.Empty, token.Text("refreshToken"));
    }

    [Fact]
    public async Task AnonymousToken_MissingKeyIs400_WrongKeyIs401_AnonymousIdNotAGuidIs400()
    {
        // A missing key gives 400 and a wrong key gives 401. An anonymous id that is not a Guid
        // gives 400 even when the key is correct.
        Assert.Equal(HttpStatusCode.BadRequest, (await RequestToken(null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await RequestToken("wrong-key")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await RequestToken(ApiSession.AuthorizationKey, "visitor-42")).StatusCode);
    }

    [Fact]
    public async Task CustomerContext_ForAnonymousToken_CarriesTheAnonymousId()
    {
        var anonymousId = Guid.NewGuid();
        var session = await ApiSession.Anonymous(factory, anonymousId);

        var (status, body) = await session.Send(HttpMethod.Get, "/commerceapi/authentication/customercontext");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body!["isAnonymous"]!.GetValue<bool>());
        // Decrypts the returned context with the host's own ICustomerContextHelper, taken from a
        // new DI scope, to show that the anonymous id round-trips.
        var context = factory.Services.CreateScope().ServiceProvider.GetRequiredService<ICustomerContextHelper>().Decrypt(body.Text("customerContext")!);
        Assert.Equal(anonymousId, context.CustomerId);
        Assert.True(context.IsAnonymous);
        // A successful cart call shows that the header ApiSession set is accepted.
        Assert.Equal(HttpStatusCode.OK, (await session.Send(HttpMethod.Get, "/commerceapi/cart")).Status);
    }

    [Fact]
    public async Task CustomerContext_WithoutToken_Is401()
    {
        var response = await factory.CreateClient().GetAsync("/commerceapi/authentication/customercontext");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task CustomerContextHeader_MissingOrNotDecrypting_Is400()
    {
        var session = await ApiSession.Anonymous(factory);
        var client = factory.CreateClient();
        // Copies only the bearer token, so the first cart request has no X-Customer-Context
        // header.
        client.DefaultRequestHeaders.Authorization = session.Client.DefaultRequestHeaders.Authorization;

        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/commerceapi/cart")).StatusCode);
        // The value is one the context helper cannot decrypt, so the request must fail with 400
        // rather than 401.
        client.DefaultRequestHeaders.Add("X-Customer-Context", "bm90IGVuY3J5cHRlZA==");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/commerceapi/cart")).StatusCode);
    }

    [Fact]
    public async Task AnonymousContext_WithSignInToken_Is401()
    {
        var anonymous = await ApiSession.Anonymous(factory);
        // register: false leaves this session with a token but no context header.
        var signedIn = await ApiSession.SignedIn(factory, ApiSession.NewEmail(), register: false);
        // Pairs the sign-in token with a context made for an anonymous token; the host refuses the
        // pairing by issuer.
        signedIn.Client.DefaultRequestHeaders.Add("X-Customer-Context", anonymous.CustomerContext);

        var (status, body) = await signedIn.Send(HttpMethod.Get, "/commerceapi/cart");

        Assert.Equal(HttpStatusCode.Unauthorized, status);
        // The reason is read from the detail field of the error reply.
        Assert.Equal("Invalid issuer for anonymous user", body.Text("detail"));
    }

    [Fact]
    public async Task Markets_ListsEnabledMarketsWithTheirSiteUrls()
    {
        var session = await ApiSession.Anonymous(factory);

        var (status, body) = await session.Send(HttpMethod.Get, "/commerceapi/market");

        Assert.Equal(HttpStatusCode.OK, status);
        // Keyed by marketId. Comparing Keys with a list checks the order in which the host lists
        // its markets.
        var markets = body.Array("markets").ToDictionary(m => m.Text("marketId")!);
        Assert.Equal(["DEFAULT", "US", "UK"], markets.Keys);
        var uk = markets["UK"];
        Assert.Equal("https://www.example.co.uk/en-gb/", uk.Text("marketUrl"));
        // The currencies are compared in order, so GBP must come before USD.
        Assert.Equal(["GBP", "USD"], uk.Array("currencies").Select(c => c!.GetValue<string>()));
        Assert.Equal(["GBR"], uk.Array("countries").Select(c => c!.GetValue<string>()));
        Assert.Equal("en-GB", uk.Text("defaultLanguage"));
        // No host has the US market's language, so its URL is built on the edit host.
        Assert.Equal("https://edit.example.com/en-us/", markets["US"].Text("marketUrl"));
        Assert.Equal(["en-US", "en"], markets["US"].Array("languages").Select(l => l!.GetValue<string>()));
    }

    [Fact]
    public async Task DetermineMarket_MatchesTheMarketUrlIgnoringCase_ElseDefault()
    {
        var session = await ApiSession.Anonymous(factory);

        // The request URL differs in case from the UK market URL and has an extra path after it,
        // yet still has to match.
        var (_, uk) = await session.Send(HttpMethod.Post, "/commerceapi/market/determinemarket", new { requestUrl = "HTTPS://WWW.EXAMPLE.CO.UK/EN-GB/shirts" });
        // A URL on no market's host must fall back to DEFAULT.
        var (_, other) = await session.Send(HttpMethod.Post, "/commerceapi/market/determinemarket", new { requestUrl = "https://shop.example.org/" });

        var details = uk!["marketDetails"];
        Assert.Equal("UK", details.Text("market"));
        Assert.Equal("GBP", details.Text("currency"));
        Assert.Equal("en-GB", details.Text("language"));
        Assert.Equal("United Kingdom", details.Text("marketName"));
        var fallback = other!["marketDetails"];
        Assert.Equal("DEFAULT", fallback.Text("market"));
        // The fallback's countries are read by name and compared in order.
        Assert.Equal(["United States", "United Kingdom"], fallback.Array("countries").Select(c => c.Text("name")));
    }
}
