/*
 * Builds callers for tests against the in-process host that WebApplicationFactory starts, and
 * gives them helpers for reading the JSON replies. Anonymous asks the authentication endpoint for
 * a token using the shared key, while SignedIn posts an email to /signin. Each puts the token on
 * the client's default Authorization header. Anonymous always fetches the customer context, but
 * SignedIn does so only when registering; the context is then added as a default
 * X-Customer-Context header, so every later Send carries both headers. The JsonNode extensions
 * dereference with null-forgiving operators, so a missing field throws instead of returning null,
 * except in Text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Talrolor.CommerceApi.Tests;

/// <summary>
/// A caller of the example host: a bearer token and, once fetched, its X-Customer-Context.
/// </summary>
public sealed class ApiSession
{
    /// <summary>
    /// Sent as X-Auth-Key when asking for an anonymous token. The tests expect the host to accept
    /// this value and to answer any other value with 401.
    /// </summary>
    public const string AuthorizationKey = "example-authorization-key";

    private ApiSession(HttpClient client) => Client = client;

    public HttpClient Client { get; }

    /// <summary>
    /// Stays empty until FetchCustomerContext runs, so a SignedIn session made with register: false
    /// never gets a value here.
    /// </summary>
    public string CustomerContext { get; private set; } = string.Empty;

    /// <summary>
    /// When no id is given, a new Guid is used, so each call gives a separate anonymous customer.
    /// Passing an id lets a test find it again in the decrypted context.
    /// </summary>
    public static async Task<ApiSession> Anonymous(WebApplicationFactory<Program> factory, Guid? anonymousId = null)
    {
        var session = new ApiSession(factory.CreateClient());
        var request = new HttpRequestMessage(HttpMethod.Post, "/commerceapi/authentication") { Content = JsonContent.Create(new { anonymousId = (anonymousId ?? Guid.NewGuid()).ToString() }) };
        request.Headers.Add("X-Auth-Key", AuthorizationKey);
        // The status is not checked, so a failed token request shows up as a null dereference on
        // the next line rather than as an assertion.
        var token = await (await session.Client.SendAsync(request)).Content.ReadFromJsonAsync<JsonObject>();
        session.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token!["accessToken"]!.GetValue<string>());
        // This must come after the Authorization header is set, because the customer context
        // endpoint answers 401 without a token.
        await session.FetchCustomerContext();
        return session;
    }

    /// <summary>Signs in at the sign-in stand-in and, when asked, registers the customer first.</summary>
    public static async Task<ApiSession> SignedIn(WebApplicationFactory<Program> factory, string email, bool register = true)
    {
        var session = new ApiSession(factory.CreateClient());
        // Only an email is posted; the reply is read for accessToken in the same way as the
        // anonymous token.
        var token = await (await session.Client.PostAsJsonAsync("/signin", new { email })).Content.ReadFromJsonAsync<JsonObject>();
        session.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token!["accessToken"]!.GetValue<string>());
        if (register)
        {
            // The customer is created before the context is fetched. Without registration no
            // context header is set, which lets a test attach another session's context.
            await session.Send(HttpMethod.Post, "/commerceapi/customer", new { email, fullName = "Test Person", firstName = "Test", lastName = "Person" });
            await session.FetchCustomerContext();
        }
        return session;
    }

    public static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

    private async Task FetchCustomerContext()
    {
        var (_, body) = await Send(HttpMethod.Get, "/commerceapi/authentication/customercontext");
        CustomerContext = body!["customerContext"]!.GetValue<string>();
        // Default headers can hold several values, so the old one is removed first; Add alone
        // would send two contexts.
        Client.DefaultRequestHeaders.Remove("X-Customer-Context");
        Client.DefaultRequestHeaders.Add("X-Customer-Context", CustomerContext);
    }

    public async Task<(HttpStatusCode Status, JsonNode? Body)> Send(HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = JsonContent.Create(body);
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, as from a 204, gives a null body instead of a JsonNode.Parse exception.
        return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text));
    }

    /// <summary>Creates the customer's cart in a market and returns its id.</summary>
    public async Task<int> CreateCart(string market = "US", string name = "Default")
    {
        // The request always uses currency USD, whatever market is passed.
        var (_, body) = await Send(HttpMethod.Post, "/commerceapi/cart", new { id = 0, name, market, currency = "USD" });
        return body!["id"]!.GetValue<int>();
    }

    /// <summary>Creates a cart and adds lines to it; returns the cart id.</summary>
    public async Task<int> CreateCartWithLines(string market = "US", params object[] lines)
    {
        var cartId = await CreateCart(market);
        // The lines are posted as one JSON array and the reply is dropped, so quantity adjustments
        // or removals made by line validation are not reported to the caller.
        await Send(HttpMethod.Post, $"/commerceapi/cart/{cartId}/lines", lines);
        return cartId;
    }
}

public static class JsonNodeExtensions
{
    /// <summary>
    /// Throws when the field is missing or not a number.
    /// </summary>
    public static decimal Decimal(this JsonNode? node, string name) => node![name]!.GetValue<decimal>();

    /// <summary>
    /// Returns null when the field is absent or JSON null, because of the null-conditional access.
    /// </summary>
    public static string? Text(this JsonNode? node, string name) => node![name]?.GetValue<string>();

    public static JsonArray Array(this JsonNode? node, string name) => node![name]!.AsArray();

    /// <summary>The lines of every shipment of the first form of a cart or order.</summary>
    public static List<JsonNode> Lines(this JsonNode? cart) =>
        cart.Array("forms")[0].Array("shipments").SelectMany(s => s.Array("lines")).Select(l => l!).ToList();

    /// <summary>
    /// Searches the lines of all shipments of the first form and returns the first line whose sku
    /// matches exactly, or null if there is none.
    /// </summary>
    public static JsonNode? Line(this JsonNode? cart, string sku) => cart.Lines().FirstOrDefault(l => l.Text("sku") == sku);

    /// <summary>
    /// Each error holds an array of messages; these are flattened across all errors in the order
    /// they appear.
    /// </summary>
    public static List<string> ErrorMessages(this JsonNode? response) =>
        response.Array("errors").SelectMany(e => e.Array("message")).Select(m => m!.GetValue<string>()).ToList();
}
