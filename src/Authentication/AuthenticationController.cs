/*
 * Issues bearer tokens to anonymous callers who present the configured shared key, and turns the
 * current caller's claims into an encrypted customer context. An anonymous token carries sub
 * "anonymous" and a jti taken from the request, else from the IAnonymousIdFeature, else a new
 * GUID. GetCustomerContext treats a token whose iss equals JwtService.Issuer as anonymous and
 * turns its jti back into the customer id. Any other caller is matched by Name or Email claim
 * against Contact records through GetContactByEmail. Both paths pass the CustomerContext to
 * ICustomerContextHelper for encryption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

using Talrolor.CommerceApi.Configuration.Models;
using Talrolor.CommerceApi.Features.Authentication.Jwt;
using Talrolor.CommerceApi.Features.Authentication.Models;

using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using Mediachase.BusinessFoundation.Data.Meta;
using Mediachase.Commerce.Anonymous;
using Mediachase.Commerce.Customers;

namespace Talrolor.CommerceApi.Features.Authentication;

[ApiController]
[Authorize(AuthenticationSchemes = "Bearer")]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[EnableCors("TalrolorCommerceApiPolicy")]
public class AuthenticationController : ControllerBase
{
    private readonly ICustomerContextHelper _customerContextHelper;
    private readonly TalrolorCommerceApiOptions _options;

    public AuthenticationController(ICustomerContextHelper customerContextHelper, IOptions<TalrolorCommerceApiOptions> options)
    {
        this._customerContextHelper = customerContextHelper;
        _options = options.Value;
    }

    /// <summary>
    /// Authenticate user as anonymous
    /// </summary>
    [AllowAnonymous]
    [HttpPost]
    [ProducesResponseType(200)]
    [ProducesResponseType(400, Type = typeof(ProblemDetails))]
    [ProducesResponseType(401, Type = typeof(ProblemDetails))]
    [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "The access token, expiration time", typeof(AccessTokenResponse))]
    [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(400, "If the authorization key is missing, or the anonymous id is not a GUID.", null!)]
    [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(401, "If the authorization key is invalid.", null!)]
    public ActionResult<AccessTokenResponse> AnonymousAuthenticate([FromHeader(Name = "X-Auth-Key")] string authorizationKey, [FromBody] AnonymousAuthenticationRequest anonymousAuthenticationRequest)
    {
        // A missing or empty header returns 400 before any comparison, so callers can tell a
        // missing key from a wrong one.
        if (string.IsNullOrEmpty(authorizationKey))
        {
            return Problem("Authorization key is missing", statusCode: StatusCodes.Status400BadRequest);
        }
        // The comparison is ordinal and case-sensitive, and a mismatch returns a 401 with no
        // detail text.
        if (!authorizationKey.Equals(_options.AuthorizationKey))
        {
            return Problem(statusCode: StatusCodes.Status401Unauthorized);
        }
        // AnonymousId is optional and is checked only when given, so null or empty falls through
        // to the fallbacks when the jti is built.
        if (!string.IsNullOrEmpty(anonymousAuthenticationRequest.AnonymousId) && !Guid.TryParse(anonymousAuthenticationRequest.AnonymousId, out _))
        {
            return Problem("Anonymous id is not a GUID", statusCode: StatusCodes.Status400BadRequest);
        }

        var jwtService = new JwtService(_options.JwtKey);
        var anonymousIdFeature = HttpContext.Features.Get<IAnonymousIdFeature>();
        // Example of jti precedence: with an empty request id and no IAnonymousIdFeature on the
        // request, the jti is a freshly generated GUID.
        var claims = new List<Claim>{
            new("sub", "anonymous"),
            new("jti", !string.IsNullOrEmpty(anonymousAuthenticationRequest.AnonymousId) ? anonymousAuthenticationRequest.AnonymousId : anonymousIdFeature?.AnonymousId ?? Guid.NewGuid().ToString())
        };

        // ExpiresIn is AuthenticationLength multiplied by 60, so a length of 30 gives 1800. No
        // refresh token is issued, so the client must call this endpoint again for a new token.
        return new AccessTokenResponse
        {
            AccessToken = jwtService.GenerateToken(claims),
            ExpiresIn = JwtService.AuthenticationLength * 60,
            RefreshToken = string.Empty
        };
    }

    /// <summary>
    /// Builds an encrypted context from the caller's claims. It returns 500 when there is no iss
    /// claim and 403 when no contact matches.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [Route("customercontext")]
    [Authorize]
    public ActionResult<CustomerContextResponse> GetCustomerContext()
    {
        var issuer = User.Claims.FirstOrDefault(c => c.Type == "iss");
        if (issuer is null)
        {
            return Problem("Issuer is missing", statusCode: StatusCodes.Status500InternalServerError);
        }

        // If the jti is missing, a random GUID is used, so the customer id changes on every call.
        // A jti that is not a GUID makes the Guid constructor throw.
        if (issuer.Value == JwtService.Issuer)
        {
            var jti = User.Claims.FirstOrDefault(c => c.Type == "jti")?.Value;
            var customerContext = new CustomerContext
            {
                IsAnonymous = true,
                CustomerId = new Guid(jti ?? Guid.NewGuid().ToString()),
                EmailAddress = string.Empty,
                OrganisationId = null
            };
            return new CustomerContextResponse { IsAnonymous = true, CustomerContext = _customerContextHelper.Encrypt(customerContext) };
        }

        // The Name claim wins over the Email claim, and whichever is found is used as the Email
        // filter value.
        string? loginName = (User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name) ??
                            User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email))?.Value;
        if (loginName is not null)
        {
            var customerContact = GetContactByEmail(loginName);
            if (customerContact != null)
            {
                // OrganisationId stays null when the contact has no organization.
                var customerContext = new CustomerContext
                {
                    IsAnonymous = false,
                    CustomerId = customerContact?.PrimaryKeyId ?? Guid.Empty,
                    EmailAddress = loginName,
                    OrganisationId = customerContact?.ContactOrganization?.PrimaryKeyId
                };
                return new CustomerContextResponse { IsAnonymous = false, CustomerContext = _customerContextHelper.Encrypt(customerContext) };
            }
        }

        // Reached when the token has neither a Name nor an Email claim, or when no contact has
        // that email.
        return Problem("Customer context not found", statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Lists Contact entities whose Email equals the value and returns the first one that is a
    /// CustomerContact. If several share the email, the first listed is used.
    /// ObjectNotFoundException becomes null, and any other exception propagates.
    /// </summary>
    private static CustomerContact? GetContactByEmail(string email)
    {
        try
        {
            var emailFilter = new Mediachase.BusinessFoundation.Data.FilterElement("Email", Mediachase.BusinessFoundation.Data.FilterElementType.Equal, email);
            return Mediachase.BusinessFoundation.Data.Business.BusinessManager
                .List("Contact", new Mediachase.BusinessFoundation.Data.FilterElement[] { emailFilter })
                .OfType<CustomerContact>()
                .FirstOrDefault();
        }
        catch (ObjectNotFoundException)
        {
            return null;
        }
    }
}

/// <summary>
/// Serialized to JSON and encrypted by CustomerContextHelper. Decrypt deserializes it back into
/// this shape.
/// </summary>
public class CustomerContext
{
    public bool IsAnonymous { get; set; }
    public string? EmailAddress { get; set; }
    public Guid CustomerId { get; set; }
    public Guid? OrganisationId { get; set; }
}

/// <summary>
/// IsAnonymous is sent in clear next to the encrypted context string.
/// </summary>
public class CustomerContextResponse
{
    public bool IsAnonymous { get; set; }
    public string? CustomerContext { get; set; }
}
