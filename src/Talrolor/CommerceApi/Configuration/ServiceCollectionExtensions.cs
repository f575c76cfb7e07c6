/*
 * The add-on's start: the one call a host makes to register the commerce API.
 */
using Talrolor.CommerceApi.Configuration.Models;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Authentication.Jwt;
using Talrolor.CommerceApi.Features.Cart.Services;
using Talrolor.CommerceApi.Features.Checkout.Services;
using Talrolor.CommerceApi.Features.Customer.Services;
using Talrolor.CommerceApi.Features.Helpers;
using Talrolor.CommerceApi.Features.Markets.Services;
using Talrolor.CommerceApi.Features.Products.Services;
using Talrolor.CommerceApi.Infrastructure;
using Talrolor.CommerceApi.Infrastructure.Services;

using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Talrolor.CommerceApi.Configuration;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// This is the name the CORS policy below is registered under. A named policy applies only
    /// where that name is selected.
    /// </summary>
    public const string CorsPolicyName = "TalrolorCommerceApiPolicy";

    public static IServiceCollection AddTalrolorCommerceApi(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("TalrolorCommerceApi");
        // Configure binds IOptions<TalrolorCommerceApiOptions> for services at run time. The
        // section is also read at once on the next line, because the JWT signing key is needed
        // while registering. If the section is missing, a default options object is used.
        services.Configure<TalrolorCommerceApiOptions>(section);
        var options = section.Get<TalrolorCommerceApiOptions>() ?? new TalrolorCommerceApiOptions();

        // Inserting at index 0 makes MVC ask the customer context provider before the built-in
        // providers. AddApplicationPart lets the host discover the controllers in this assembly.
        services.AddControllers(mvc => mvc.ModelBinderProviders.Insert(0, new CustomerContextModelBinderProvider()))
            .AddApplicationPart(typeof(ServiceCollectionExtensions).Assembly);

        // The services are scoped, so each request gets its own instances. The customer context
        // binder depends on the ICustomerContextHelper registration here.
        services.AddScoped<IEncryptionHelper, EncryptionHelper>();
        services.AddScoped<ICustomerContextHelper, CustomerContextHelper>();
        services.AddScoped<IMarketManager, DefaultMarketManager>();
        services.AddScoped<IProductImageService, DefaultProductImageService>();
        services.AddScoped<IOrderGroupModelBinderService, DefaultOrderGroupModelBinderService>();
        services.AddScoped<ICartModelBinderService, DefaultCartModelBinderService>();
        services.AddScoped<IPurchaseOrderModelBinderService, DefaultOrderModelBinderService>();
        services.AddScoped<ICartService, CartService>();
        services.AddScoped<ICheckoutService, CheckoutService>();
        services.AddScoped<IShippingService, ShippingService>();
        services.AddScoped<IPaymentMethodService, PaymentMethodService>();
        services.AddScoped<IPaymentMethodInstanceService, PaymentMethodInstanceService>();
        services.AddScoped<ICustomerModelBinderService, DefaultCustomerBinderService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICustomerPricingService, DefaultCustomerPricingService>();
        services.AddScoped<ITalrolorPriceService, DefaultTalrolorPriceService>();
        // ICurrentMarket is built by hand so that the inner CurrentMarket and the proxy share one
        // resolved IMarketService.
        services.AddScoped<ICurrentMarket>(sp =>
        {
            var marketService = sp.GetRequiredService<IMarketService>();
            return new ProxyCurrentMarket(new CurrentMarket(marketService), marketService);
        });

        // JWT bearer is set as the default scheme, so UseAuthentication checks these tokens on
        // every request.
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, jwt =>
            {
                // With mapping off, claim types keep their names from the token, such as sub,
                // instead of being renamed to the long ClaimTypes URIs.
                jwt.MapInboundClaims = false;
                // Only JwtService.Issuer is accepted here; Program.cs later appends the sign-in
                // issuer. Audience is not checked, but lifetime still is by default. The key is
                // built with JwtService.GetSigningKey, the same method that signs tokens in
                // GenerateToken. For HmacSha256 the key's UTF-8 bytes must come to at least 256
                // bits, or IdentityModel throws.
                jwt.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuers = [JwtService.Issuer],
                    ValidateAudience = false,
                    IssuerSigningKey = JwtService.GetSigningKey(options.JwtKey)
                };
            });

        services.AddCors(cors => cors.AddPolicy(CorsPolicyName, policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
        services.AddMemoryCache();

        return services;
    }
}
