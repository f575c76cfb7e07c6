/*
 * Binds a CustomerContext argument from its header: the encrypted customer context that
 * GET commerceapi/authentication/customercontext hands out. A missing header, or one that does not
 * decrypt, leaves the argument unbound.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace Talrolor.CommerceApi.Features.Authentication;

/// <summary>
/// Reads the header whose name is the bound parameter's FieldName, so the header name follows the
/// parameter name or its [FromHeader] name; Result is set to Success only when Decrypt returns a
/// non-null context.
/// </summary>
public class CustomerContextModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        // StringValues.ToString gives an empty string when the header is absent and joins repeated
        // headers with commas, so a repeated header reaches Decrypt as one comma-joined value.
        var header = bindingContext.HttpContext.Request.Headers[bindingContext.FieldName].ToString();
        if (!string.IsNullOrEmpty(header))
        {
            try
            {
                // The helper is resolved from the request's services because the provider creates
                // this binder with new, outside dependency injection; this needs the scoped
                // ICustomerContextHelper registration in AddTalrolorCommerceApi.
                var customerContext = bindingContext.HttpContext.RequestServices.GetRequiredService<ICustomerContextHelper>().Decrypt(header);
                if (customerContext is not null)
                {
                    bindingContext.Result = ModelBindingResult.Success(customerContext);
                }
            }
            catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
            {
                // Only format, cryptography and JSON errors become a failed result; any other
                // exception from Decrypt escapes model binding.
                bindingContext.Result = ModelBindingResult.Failed();
            }
        }
        return Task.CompletedTask;
    }
}

public class CustomerContextModelBinderProvider : IModelBinderProvider
{
    /// <summary>
    /// The binder is returned only for a CustomerContext parameter bound from a header; any other
    /// case gets null, so MVC asks the next provider.
    /// </summary>
    public IModelBinder? GetBinder(ModelBinderProviderContext context) =>
        context.Metadata.ModelType == typeof(CustomerContext) && context.BindingInfo.BindingSource == BindingSource.Header
            ? new CustomerContextModelBinder()
            : null;
}
