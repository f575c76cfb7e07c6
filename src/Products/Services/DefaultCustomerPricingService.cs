/*
 * Builds the price-group filters for a request. A signed-in customer gets one price-group entry
 * for their contact's effective customer group, when that group is set. Anonymous shoppers, and
 * contacts without a group, get the all-customers entry, since an empty filter restricts nothing.
 */
using Talrolor.CommerceApi.Features.Authentication;
using Mediachase.Commerce.Pricing;

#nullable disable
namespace Talrolor.CommerceApi.Features.Products.Services
{
    public class DefaultCustomerPricingService : ICustomerPricingService
    {
        public List<CustomerPricing> GetCustomerPricing(CustomerContext customerContext)
        {
            List<CustomerPricing> customerPricings = [];

            // Add customer pricing for contact in order to retrieve contact's discounted prices.
            if (!customerContext.IsAnonymous)
            {
                // This is the commerce customer context, not the request's CustomerContext; the
                // contact is looked up by the request's customer id.
                var contact = Mediachase.Commerce.Customers.CustomerContext.Current.GetContactById(customerContext.CustomerId);
                if (!string.IsNullOrEmpty(contact.EffectiveCustomerGroup))
                {
                    customerPricings.Add(new CustomerPricing(CustomerPricing.PriceType.PriceGroup, contact.EffectiveCustomerGroup));
                }
            }

            if (customerPricings.Count == 0)
            {
                customerPricings.Add(CustomerPricing.AllCustomers);
            }

            return customerPricings;
        }
    }
}
