/*
 * Implements the customer API operations against the platform's contact store. Each method loads
 * or creates a CustomerContact through CustomerContext or BusinessManager. It hands the contact to
 * the injected ICustomerModelBinderService to copy fields in or out, calls SaveChanges when
 * something changed, and wraps the bound result in a response record. Lookups that find nothing
 * give a null Customer or a null address response rather than an exception. After any change,
 * address operations rebuild the contact's full address list.
 */
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Customer.Models;
using Mediachase.BusinessFoundation.Data;
using Mediachase.BusinessFoundation.Data.Business;
using Mediachase.BusinessFoundation.Data.Meta;
using Mediachase.Commerce.Customers;
using System;
using System.Collections.Generic;
using System.Linq;
using Address = Talrolor.CommerceApi.Features.Cart.Models.Address;
using Customer = Talrolor.CommerceApi.Features.Customer.Models.Customer;
using CustomerAddress = Mediachase.Commerce.Customers.CustomerAddress;
using CustomerContact = Mediachase.Commerce.Customers.CustomerContact;

namespace Talrolor.CommerceApi.Features.Customer.Services;
public class CustomerService : ICustomerService
{
    ICustomerModelBinderService customerModelBinderService;

    public CustomerService(ICustomerModelBinderService customerModelBinderService)
    {
        this.customerModelBinderService = customerModelBinderService;
    }

    /// <summary>
    /// The Customer is null when no contact has this id, because the binder maps a null contact to
    /// null.
    /// </summary>
    public CustomerResponse GetCustomerById(Guid customerId)
    {
        var contact = CustomerContext.Current.GetContactById(customerId);

        var customer = customerModelBinderService.BindCustomer(contact);
        return new CustomerResponse()
        {
            Customer = customer
        };
    }

    public CustomerResponse GetCustomerByEmail(string email)
    {
        CustomerContact customerContact = null;
        try
        {
            // Matches the contact's Email field for equality with the given value; when several
            // contacts match, only the first is used.
            var filter = new FilterElement("Email", FilterElementType.Equal, email);
            customerContact = BusinessManager.List("Contact", [filter]).OfType<CustomerContact>().FirstOrDefault();
        }
        catch (ObjectNotFoundException)
        {
            // A missing record is treated like no match, which leaves Customer null in the
            // response.
            customerContact = null;
        }
        var customer = customerModelBinderService.BindCustomer(customerContact);

        return new CustomerResponse() { Customer = customer };
    }

    /// <summary>
    /// Starts from a fresh contact, copies the API model onto it and saves it. The response is
    /// bound from the object that SaveChanges returns, so it carries the id the platform assigned.
    /// </summary>
    public CustomerResponse CreateCustomer(Guid customerId, Models.Customer customer)
    {
        var newCustomer = CustomerContact.CreateInstance();
        newCustomer = customerModelBinderService.BindCustomer(newCustomer, customer);
        // If the binder returns null, the null-conditional skips the save and the response's
        // Customer is null.
        var savedCustomer = newCustomer?.SaveChanges();
        return new CustomerResponse
        {
            Customer = customerModelBinderService.BindCustomer(savedCustomer)
        };
    }

    public CustomerResponse UpdateCustomer(Models.Customer customer)
    {
        // Without an id there is no contact to load, so the method returns null instead of a
        // response.
        if (customer == null || !customer.Id.HasValue)
        {
            return null;
        }

        // Loads the stored contact and overwrites its fields with the request values before
        // saving.
        var updatedCustomer = CustomerContext.Current.GetContactById(customer.Id.Value);
        updatedCustomer = customerModelBinderService.BindCustomer(updatedCustomer, customer);
        var savedCustomer = updatedCustomer?.SaveChanges();
        return new CustomerResponse
        {
            Customer = customerModelBinderService.BindCustomer(savedCustomer)
        };

    }

    /// <summary>
    /// Null when the contact is not found. The address list is a deferred Select, so each address
    /// is bound when the response is enumerated, for example during serialization.
    /// </summary>
    public CustomerAddressResponse GetCustomerAddresses(Guid customerId)
    {
        CustomerAddressResponse response = null;
        var customer = CustomerContext.Current.GetContactById(customerId);
        if (customer != null)
        {
            response = new CustomerAddressResponse()
            {
                CustomerAddresses = customer.ContactAddresses.Select(address =>
                {
                    return customerModelBinderService.BindCommerceAddress(address);
                })
            };
        }

        return response;
    }

    public CustomerAddressResponse AddCustomerAddress(Guid customerId, CommerceAddress address)
    {
        CustomerAddressResponse response = null;
        var customer = CustomerContext.Current.GetContactById(customerId);
        if (customer != null)
        {
            // A new platform address is filled from the request model and attached to the contact,
            // and SaveChanges persists both. The response lists every address the contact now has.
            var commerceCustomerAddress = CustomerAddress.CreateInstance();
            commerceCustomerAddress = customerModelBinderService.BindCustomerAddress(commerceCustomerAddress, address);
            customer.AddContactAddress(commerceCustomerAddress);
            customer.SaveChanges();
            response = new CustomerAddressResponse()
            {
                CustomerAddresses = customer.ContactAddresses.Select(a =>
                {
                    return customerModelBinderService.BindCommerceAddress(a);
                })
            };
        }

        return response;
    }

    public CustomerAddressResponse UpdateCustomerAddress(Guid customerId, CommerceAddress address)
    {
        CustomerAddressResponse response = null;
        var customer = CustomerContext.Current.GetContactById(customerId);
        if (customer != null)
        {
            // Finds the stored address whose AddressId string equals the request's Id. A null
            // request or an unknown id matches nothing, so nothing is saved, but the current list
            // is still returned.
            var commerceCustomerAddress = customer.ContactAddresses.FirstOrDefault(a => a.AddressId.ToString() == address?.Id);
            if (commerceCustomerAddress != null)
            {
                commerceCustomerAddress = customerModelBinderService.BindCustomerAddress(commerceCustomerAddress, address);
                customer.UpdateContactAddress(commerceCustomerAddress);
                customer.SaveChanges();
            }

            response = new CustomerAddressResponse()
            {
                CustomerAddresses = customer.ContactAddresses.Select(a =>
                {
                    return customerModelBinderService.BindCommerceAddress(a);
                })
            };
        }

        return response;
    }

    public CustomerAddressResponse DeleteCustomerAddress(Guid customerId, Guid addressId)
    {
        CustomerAddressResponse response = null;
        var customer = CustomerContext.Current.GetContactById(customerId);
        if (customer != null)
        {
            // Matches on the address's PrimaryKeyId as a Guid. If none matches, the contact is not
            // saved and the unchanged list is returned.
            var customerAddress = customer.ContactAddresses.FirstOrDefault(address => (Guid?)address.PrimaryKeyId == addressId);
            if (customerAddress != null)
            {
                customer.DeleteContactAddress(customerAddress);
                customer.SaveChanges();
            }

            response = new CustomerAddressResponse()
            {
                CustomerAddresses = customer.ContactAddresses.Select(address =>
                {
                    return customerModelBinderService.BindCommerceAddress(address);
                })
            };
        }

        return response;
    }
}
