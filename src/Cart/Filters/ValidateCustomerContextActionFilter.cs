/*
 * Before an action runs, checks its bound "customerContext" argument against the caller's claims.
 * On a mismatch it sets a 401 ProblemDetails result, which stops the action. Actions without that
 * argument pass untouched. An anonymous context needs an iss claim equal to JwtService.Issuer. Any
 * other context needs EmailAddress to match the Name claim, or the Email claim when Name is
 * absent, ignoring case.
 */
using System;
using System.Linq;
using System.Security.Claims;

using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Authentication.Jwt;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Talrolor.CommerceApi.Features.Cart.Filters;

public class ValidateCustomerContextActionFilter : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var claimsPrincipal = context.HttpContext.User;

        // The argument must have exactly this name and already be bound to a CustomerContext;
        // otherwise the filter does nothing.
        if (!context.ActionArguments.TryGetValue("customerContext", out var argument) || argument is not CustomerContext customerContext)
        {
            return;
        }

        var issuer = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == "iss")?.Value;
        var claimEmail = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name)?.Value;
        if (claimEmail is null)
        {
            claimEmail = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value;
        }

        if (customerContext.IsAnonymous)
        {
            if (issuer != JwtService.Issuer)
            {
                context.Result = new ObjectResult(new ProblemDetails
                {
                    Detail = "Invalid issuer for anonymous user",
                    Status = StatusCodes.Status401Unauthorized,
                });
                return;
            }
        }
        else
        {
            if (!(customerContext.EmailAddress ?? string.Empty).Equals(claimEmail, StringComparison.InvariantCultureIgnoreCase))
            {
                context.Result = new ObjectResult(new ProblemDetails
                {
                    Detail = "Customer email doesn't match claims",
                    Status = StatusCodes.Status401Unauthorized,
                });
            }
        }
    }
}
