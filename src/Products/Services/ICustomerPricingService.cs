/*
 * Returns the CustomerPricing entries for the customer described by a CustomerContext.
 */
using System.Collections.Generic;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Pricing;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Customer.Services;
using static System.String;

namespace Talrolor.CommerceApi.Features.Products.Services
{
    public interface ICustomerPricingService
    {
        List<CustomerPricing> GetCustomerPricing(CustomerContext customerContext);
    }
}
