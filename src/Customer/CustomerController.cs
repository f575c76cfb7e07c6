/*
 * Serves the signed-in customer's profile and address book over a bearer-authenticated JSON API,
 * passing each request to ICustomerService and putting an in-memory cache in front of reads. Most
 * actions take the customer from the X-Customer-Context header and reject anonymous contexts,
 * while registration works from the token's claims instead. Reads go through GetOrCreate with a
 * 15-minute absolute expiry under per-customer keys, one key family for the profile and another
 * for addresses. Profile updates and address changes remove the matching key after calling the
 * service, so the next read reloads.
 */
using System.Security.Claims;

using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Authentication.Jwt;
using Talrolor.CommerceApi.Features.Cart.Filters;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Customer.Models;
using Talrolor.CommerceApi.Features.Customer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Talrolor.CommerceApi.Features.Customer;

[ApiController]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[EnableCors("TalrolorCommerceApiPolicy")]
public class CustomerController : ControllerBase
{
    private ICustomerService customerService;
    private readonly IMemoryCache memoryCache;

    public CustomerController(ICustomerService customerService, IMemoryCache memoryCache)
    {
        this.customerService = customerService;
        this.memoryCache = memoryCache;
    }

    [HttpGet]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerResponse> CustomerDetails([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot get customer details for an anonymous user");
        }

        // Key is per customer, e.g. id X gives CustomerDetails-X; UpdateCustomer removes this same
        // string, so the two must stay identical.
        string cacheKey = $"CustomerDetails-{customerContext.CustomerId}";
        // On a miss the factory runs and its result is stored for 15 minutes, null included; hits
        // inside that window never reach the service.
        var details = memoryCache.GetOrCreate(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(15);
            return customerService.GetCustomerById(customerContext.CustomerId);
        }
        );

        if (details?.Customer == null)
        {
            // GetOrCreate keeps a null or empty result like any other, so the entry is dropped
            // here so that a customer who exists on a later call is not reported missing until
            // expiry.
            memoryCache.Remove(cacheKey);
            return NotFound("Customer not found");
        }

        return Ok(details);
    }

    [HttpPost]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    public ActionResult<CustomerResponse> RegisterCustomer([FromBody] Models.Customer customerDetails)
    {
        // With no customer context yet, identity comes from the bearer token: the iss claim, and
        // the email from the Name claim or, failing that, the Email claim.
        var issuerClaim = User.Claims.FirstOrDefault(c => c.Type == "iss");
        var emailClaim = User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name);
        if (emailClaim == null)
        {
            emailClaim = User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email);
        }

        // A token issued under JwtService.Issuer counts as anonymous here and cannot register.
        if (issuerClaim?.Value == JwtService.Issuer)
        {
            return BadRequest("Cannot create customer details for an anonymous user");
        }

        if (emailClaim == null)
        {
            return BadRequest("Cannot create customer, no email address found");
        }

        if (!customerDetails.Email.Equals(emailClaim.Value, StringComparison.InvariantCultureIgnoreCase))
        {
            return BadRequest("Cannot create customer details for a different user");
        }

        // Looked up by the claim value; any existing customer yields 409 Conflict.
        var existingCustomerDetails = customerService.GetCustomerByEmail(emailClaim.Value);
        if (existingCustomerDetails?.Customer != null)
        {
            return Conflict("Customer address already exists");
        }

        // The new id is generated here and passed alongside the body.
        var details = customerService.CreateCustomer(Guid.NewGuid(), customerDetails);
        return Ok(details);
    }

    [HttpPut]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerResponse> UpdateCustomer([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromBody] Models.Customer customerDetails)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot update customer details for an anonymous user");
        }

        if (customerDetails?.Id != customerContext.CustomerId)
        {
            return BadRequest("Cannot update customer details for a different user");
        }

        // Existence is checked against the service directly, not the cache.
        var details = customerService.GetCustomerById(customerContext.CustomerId);
        if (details?.Customer == null)
        {
            return NotFound("Customer cannot be found");
        }

        details = customerService.UpdateCustomer(customerDetails);
        // Clears the entry CustomerDetails filled, so the next GET reloads the updated record
        // instead of serving it stale for up to 15 minutes.
        memoryCache.Remove($"CustomerDetails-{customerContext.CustomerId}");
        return Ok(details);
    }

    [HttpGet]
    [Route("addresses")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerAddressResponse> CustomerAddresses([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot get customer details for an anonymous user");
        }

        // Separate key family from the profile cache; the three address-changing actions below
        // remove this same key.
        string cacheKey = $"CustomerAddressDetails-{customerContext.CustomerId}";
        var details = memoryCache.GetOrCreate(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(15);
            return customerService.GetCustomerAddresses(customerContext.CustomerId);
        }
        );

        if (details == null)
        {
            return NotFound("Customer not found");
        }

        return Ok(details);
    }

    [HttpPost]
    [Route("addresses")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerAddressResponse> AddCustomerAddress([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, CommerceAddress customerAddress)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot add address to an anonymous user");
        }

        string cacheKey = $"CustomerAddressDetails-{customerContext.CustomerId}";

        var details = customerService.AddCustomerAddress(customerContext.CustomerId, customerAddress);
        // The entry is removed whether or not the service returned details, so the next
        // CustomerAddresses call reloads.
        memoryCache.Remove(cacheKey);

        if (details == null)
        {
            return NotFound("Customer not found");
        }

        return Ok(details);
    }

    [HttpPut]
    [Route("addresses")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerAddressResponse> UpdateCustomerAddress([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, CommerceAddress customerAddress)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot add address to an anonymous user");
        }

        string cacheKey = $"CustomerAddressDetails-{customerContext.CustomerId}";

        var details = customerService.UpdateCustomerAddress(customerContext.CustomerId, customerAddress);
        memoryCache.Remove(cacheKey);

        if (details == null)
        {
            return NotFound("Customer not found");
        }

        return Ok(details);
    }

    [HttpDelete]
    [Route("addresses/{addressId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<CustomerAddressResponse> DeleteCustomerAddress([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, Guid addressId)
    {
        if (customerContext.IsAnonymous)
        {
            return BadRequest("Cannot delete address for an anonymous user");
        }

        string cacheKey = $"CustomerAddressDetails-{customerContext.CustomerId}";

        var details = customerService.DeleteCustomerAddress(customerContext.CustomerId, addressId);
        memoryCache.Remove(cacheKey);

        if (details == null)
        {
            return NotFound("Customer not found");
        }

        return Ok(details);
    }
}
