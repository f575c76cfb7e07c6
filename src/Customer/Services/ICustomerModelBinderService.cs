/*
 * Maps customer contacts and their addresses between commerce customer objects and API models, in
 * both directions. The reverse methods take the existing commerce object alongside the model to
 * apply.
 */
using Mediachase.Commerce.Customers;
using Talrolor.CommerceApi.Features.Customer.Models;
using Talrolor.CommerceApi.Features.Cart.Models;

namespace Talrolor.CommerceApi.Features.Customer.Services
{
    public interface ICustomerModelBinderService
    {
        Models.Customer BindCustomer(CustomerContact customer);
        CustomerContact BindCustomer(CustomerContact customerContact, Models.Customer customer);

        CommerceAddress BindCommerceAddress(CustomerAddress address);
        CustomerAddress BindCustomerAddress(CustomerAddress address, CommerceAddress commerceAddress);
    }
}
