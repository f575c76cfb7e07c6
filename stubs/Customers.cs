// Stand-in for the commerce platform: contacts, their organizations and addresses, the business
// object list and the anonymous id feature. Contacts live in CommerceData.SavedContacts, seeded
// from commerce-data.json, which also holds the organizations.
using Mediachase.BusinessFoundation.Data;
using Mediachase.BusinessFoundation.Data.Business;
using Mediachase.BusinessFoundation.Data.Meta;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Customers;

namespace Mediachase.BusinessFoundation.Data
{
    public readonly record struct PrimaryKeyId(Guid Value)
    {
        public static PrimaryKeyId Parse(string value) => new(Guid.Parse(value));

        public static implicit operator Guid(PrimaryKeyId id) => id.Value;
        public static implicit operator PrimaryKeyId(Guid value) => new(value);

        public override string ToString() => Value.ToString();
    }

    public enum FilterElementType { Equal, NotEqual }

    public class FilterElement(string source, FilterElementType type, object value)
    {
        public string Source { get; } = source;
        public FilterElementType Type { get; } = type;
        public object Value { get; } = value;
    }
}

namespace Mediachase.BusinessFoundation.Data.Meta
{
    public class ObjectNotFoundException(string message) : Exception(message);
}

namespace Mediachase.BusinessFoundation.Data.Business
{
    public class EntityObject
    {
        public PrimaryKeyId? PrimaryKeyId { get; set; }

        /// <summary>The value of a field of the object by its name, for list filters.</summary>
        internal object this[string fieldName] => GetType().GetProperty(fieldName)?.GetValue(this);
    }

    public static class BusinessManager
    {
        /// <summary>Lists the objects of a meta class whose fields pass every filter.</summary>
        public static EntityObject[] List(string metaClassName, FilterElement[] filters)
        {
            // Only the Contact and Organization meta classes are known to this stub, and any other
            // name throws, whereas the platform lists the objects of any meta class it has
            // defined.
            return metaClassName switch
            {
                "Contact" => Commerce.Customers.Managers.ContactManager.ListContacts(filters).ToArray<EntityObject>(),
                "Organization" => CommerceData.Current.Organizations.Select(Organization.FromData)
                    .Where(o => filters.All(f => Commerce.Customers.Managers.ContactManager.Matches(o[f.Source], f))).ToArray<EntityObject>(),
                _ => throw new ObjectNotFoundException($"Meta class '{metaClassName}' is not found.")
            };
        }
    }
}

namespace Mediachase.Commerce.Customers
{
    [Flags]
    public enum CustomerAddressTypeEnum { Shipping = 1, Billing = 2 }

    public class Organization : EntityObject
    {
        internal static Organization FromData(OrganizationData data) => new() { PrimaryKeyId = data.Id, CustomerGroup = data.CustomerGroup };

        public string CustomerGroup { get; set; }
    }

    public class CustomerAddress : EntityObject
    {
        public static CustomerAddress CreateInstance() => new();

        public PrimaryKeyId? AddressId => PrimaryKeyId;
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string DaytimePhoneNumber { get; set; }
        public CustomerAddressTypeEnum AddressType { get; set; }
    }

    public class CustomerContact : EntityObject
    {
        private readonly List<CustomerAddress> _addresses = [];

        public static CustomerContact CreateInstance() => new();

        internal static CustomerContact FromData(ContactData data) => new()
        {
            PrimaryKeyId = data.Id,
            Email = data.Email,
            FirstName = data.FirstName,
            LastName = data.LastName,
            FullName = data.FullName,
            CustomerGroup = data.CustomerGroup
        };

        public string Email { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string CustomerGroup { get; set; }
        public Organization ContactOrganization { get; set; }
        public PrimaryKeyId? PreferredShippingAddressId { get; set; }
        public PrimaryKeyId? PreferredBillingAddressId { get; set; }

        /// <summary>The contact's own price group, else its organization's.</summary>
        public string EffectiveCustomerGroup => string.IsNullOrEmpty(CustomerGroup) ? ContactOrganization?.CustomerGroup : CustomerGroup;

        public IEnumerable<CustomerAddress> ContactAddresses => _addresses;

        public void AddContactAddress(CustomerAddress address) => _addresses.Add(address);

        public void UpdateContactAddress(CustomerAddress address)
        {
            var index = _addresses.FindIndex(a => a.PrimaryKeyId == address.PrimaryKeyId);
            if (index >= 0) _addresses[index] = address;
        }

        public void DeleteContactAddress(CustomerAddress address) => _addresses.Remove(address);

        /// <summary>Stores the contact and its addresses, giving new ones their primary key.</summary>
        public CustomerContact SaveChanges()
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                PrimaryKeyId ??= Guid.NewGuid();
                foreach (var address in _addresses.Where(a => a.PrimaryKeyId is null))
                {
                    address.PrimaryKeyId = Guid.NewGuid();
                }
                if (!data.SavedContacts.Contains(this)) data.SavedContacts.Add(this);
            }
            return this;
        }
    }

    public class CustomerContext
    {
        public static CustomerContext Current { get; } = new();

        public CustomerContact GetContactById(Guid contactId)
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                return data.SavedContacts.FirstOrDefault(c => c.PrimaryKeyId == contactId);
            }
        }
    }
}

namespace Mediachase.Commerce.Customers.Managers
{
    public static class ContactManager
    {
        public static CustomerContact[] ListContacts(FilterElement[] filters)
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                return data.SavedContacts.Where(c => filters.All(f => Matches(c[f.Source], f))).ToArray();
            }
        }

        internal static bool Matches(object fieldValue, FilterElement filter)
        {
            var equal = string.Equals(fieldValue?.ToString(), filter.Value?.ToString(), StringComparison.OrdinalIgnoreCase);
            return filter.Type == FilterElementType.Equal ? equal : !equal;
        }
    }
}

namespace Mediachase.Commerce.Anonymous
{
    public interface IAnonymousIdFeature
    {
        string AnonymousId { get; }
    }
}
