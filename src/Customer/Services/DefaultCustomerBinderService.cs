/*
 * Translates in both directions between the platform's CustomerContact and CustomerAddress objects
 * and the API's Customer and CommerceAddress models. Outbound methods build new API models from
 * platform objects. Inbound methods write request values onto a platform object the caller
 * supplies and return that same object, leaving saving to the caller. Address types are a flags
 * enum on the platform side and a list of names on the API side. GetAddressTypes and the parsing
 * in BindCustomerAddress convert between the two.
 */
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Customer.Models;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce.Customers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Address = Talrolor.CommerceApi.Features.Cart.Models.Address;
using CustomerAddress = Mediachase.Commerce.Customers.CustomerAddress;

namespace Talrolor.CommerceApi.Features.Customer.Services;

public class DefaultCustomerBinderService : ICustomerModelBinderService
{
    private ILogger<DefaultCustomerBinderService> _logger;

    public DefaultCustomerBinderService(ILogger<DefaultCustomerBinderService> logger)
    {
        this._logger = logger;
    }

    /// <summary>
    /// A null contact maps to null, so lookups that find nothing return a null Customer.
    /// </summary>
    public Models.Customer BindCustomer(Mediachase.Commerce.Customers.CustomerContact customer)
    {
        if(customer == null)
        {
            return null;
        }

        return new Models.Customer()
        {
            Id = (Guid?)customer.PrimaryKeyId,
            Email = customer.Email,
            FullName = customer.FullName,
            FirstName = customer.FirstName,
            MiddleName = customer.MiddleName,
            LastName = customer.LastName,
            ParentOrganisationId = (Guid?)customer.ContactOrganization?.PrimaryKeyId,
            PreferredShippingAddressId = (Guid?)customer.PreferredShippingAddressId,
            PreferredBillingAddressId = (Guid?)customer.PreferredBillingAddressId,
        };
    }

    /// <summary>
    /// A null model leaves the contact untouched. Name and e-mail fields are always overwritten,
    /// even with null, while the organisation and preferred address ids change only when the model
    /// supplies them.
    /// </summary>
    public CustomerContact BindCustomer(CustomerContact customerContact, Models.Customer customer)
    {
        if (customer == null)
        { 
            return customerContact;
        }

        customerContact.Email = customer.Email;
        customerContact.FullName = customer.FullName;
        customerContact.FirstName = customer.FirstName;
        customerContact.MiddleName = customer.MiddleName;
        customerContact.LastName = customer.LastName;

        if (customer.ParentOrganisationId.HasValue)
        {
            // The contact moves to the organisation with that id; an id that matches none leaves
            // it without one.
            customerContact.ContactOrganization = Mediachase.BusinessFoundation.Data.Business.BusinessManager
                .List("Organization", [new FilterElement("PrimaryKeyId", FilterElementType.Equal, customer.ParentOrganisationId.Value)])
                .OfType<Organization>()
                .FirstOrDefault();
        }
        if (customer.PreferredShippingAddressId.HasValue)
        {
            customerContact.PreferredShippingAddressId = PrimaryKeyId.Parse(customer.PreferredShippingAddressId.ToString());
        }

        if (customer.PreferredBillingAddressId.HasValue)
        {
            customerContact.PreferredBillingAddressId = PrimaryKeyId.Parse(customer.PreferredBillingAddressId.ToString());
        }

        return customerContact;
    }

    /// <summary>
    /// Virtual, so a subclass can override how outbound addresses are shaped.
    /// </summary>
    public virtual CommerceAddress BindCommerceAddress(CustomerAddress address)
    {
        return new CommerceAddress()
        {
            Id = address.AddressId.ToString(),
            Name = address.Name,
            FirstName = address.FirstName,
            LastName = address.LastName,
            Email = address.Email,
            Address = new Cart.Models.Address()
            {
                Address1 = address.Line1,
                Address2 = address.Line2,
                Address3 = "",
                City = address.City,
                State = address.State,
                Postcode = address.PostalCode,
                Country = new Country()
                {
                    Code = address.CountryCode,
                    Name = address.CountryName
                }
            },
            Phone = address.DaytimePhoneNumber,
            AddressTypes = GetAddressTypes(address.AddressType).ToList()        
        };
    }

    public CustomerAddress BindCustomerAddress(CustomerAddress address, CommerceAddress commerceAddress)
    {
        try
        {
            address.Name = commerceAddress.Name;
            address.FirstName = commerceAddress.FirstName;
            address.LastName = commerceAddress.LastName;
            address.Email = commerceAddress.Email;
            address.DaytimePhoneNumber = commerceAddress.Phone;
            address.Line1 = commerceAddress.Address.Address1;
            address.Line2 = commerceAddress.Address.Address2;
            address.City = commerceAddress.Address.City;
            address.State = commerceAddress.Address.State;
            address.PostalCode = commerceAddress.Address.Postcode;
            address.CountryCode = commerceAddress.Address.Country.Code;
            address.CountryName = commerceAddress.Address.Country.Name;
            // Parses each name with case-sensitive Enum.Parse and ORs the results, so ["Shipping",
            // "Billing"] becomes Shipping | Billing, and an empty list no type. An unknown name
            // makes Parse throw, which reaches the catch.
            address.AddressType = commerceAddress.AddressTypes.Select(x => Enum.Parse<CustomerAddressTypeEnum>(x)).Aggregate((CustomerAddressTypeEnum)0, (acc, x) => acc | x);
        }
        catch (Exception e)
        {
            // Any exception is logged and rethrown, so a partly bound address is never saved.
            _logger.LogError(e, "Error binding customer address");
            throw;
        }

        return address;
    }

    /// <summary>
    /// Yields the flag names in a fixed order, Shipping then Billing. A value with both flags gives
    /// both names, and a value with neither gives an empty list.
    /// </summary>
    private static IEnumerable<string> GetAddressTypes(CustomerAddressTypeEnum addressType)
    {
        if (addressType.HasFlag(CustomerAddressTypeEnum.Shipping))
        {
            yield return "Shipping";
        }
        if (addressType.HasFlag(CustomerAddressTypeEnum.Billing))
        {
            yield return "Billing";
        }
    }
}
