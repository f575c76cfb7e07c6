/*
 * Customer profile and address operations, keyed by customer id, or by email for lookup. Profile
 * calls return a CustomerResponse and address calls a CustomerAddressResponse.
 */
using System;
using EPiServer.ServiceLocation;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Customer.Models;
using Mediachase.BusinessFoundation.Data.Business;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Customers.Managers;
using Microsoft.Extensions.Configuration;


namespace Talrolor.CommerceApi.Features.Customer.Services
{
    public interface ICustomerService
    {
        CustomerResponse GetCustomerById(Guid customerId);
        CustomerResponse GetCustomerByEmail(string email);
        /// <summary>
        /// Create takes the id separately from the model, while Update takes no id argument at all.
        /// </summary>
        CustomerResponse CreateCustomer(Guid customerId, Models.Customer customer);
        CustomerResponse UpdateCustomer(Models.Customer customer);

        CustomerAddressResponse GetCustomerAddresses(Guid customerId);
        CustomerAddressResponse AddCustomerAddress(Guid customerId, CommerceAddress address);
        CustomerAddressResponse UpdateCustomerAddress(Guid customerId, CommerceAddress address);
        /// <summary>
        /// Deletion needs only the address id, whereas updates pass a full CommerceAddress.
        /// </summary>
        CustomerAddressResponse DeleteCustomerAddress(Guid customerId, Guid addressId);
    }
}
