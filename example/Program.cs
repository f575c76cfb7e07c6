// The example host: a site that registers the commerce platform stand-in, starts the add-on and
// serves the sign-in stand-in at POST /signin.
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using StandIn.SignIn;
using Talrolor.CommerceApi.Configuration;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCommercePlatformStandIn();
builder.Services.AddTalrolorCommerceApi(builder.Configuration);
// Tokens of the sign-in service are accepted beside the add-on's own.
builder.Services.PostConfigure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, options =>
    options.TokenValidationParameters.ValidIssuers = [.. options.TokenValidationParameters.ValidIssuers ?? [], SignInTokenIssuer.Issuer]);
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapPost("/signin", (SignInRequest request, IConfiguration configuration) =>
    Results.Ok(new { accessToken = SignInTokenIssuer.IssueToken(request.Email, configuration["TalrolorCommerceApi:JwtKey"]!) }));

app.Run();

public record SignInRequest(string Email);

public partial class Program;
