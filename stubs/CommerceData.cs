// Stand-in for the commerce platform: its database. Reads commerce-data.json once and keeps the
// platform's data and the carts, orders and contacts that the add-on writes, in memory.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mediachase.Commerce.Core;

public class CommerceData
{
    /// <summary>
    /// The data is loaded on first use and kept in memory for the life of the process, so carts,
    /// orders and contacts that the add-on saves are lost on restart, unlike the platform, which
    /// keeps them in its database.
    /// </summary>
    private static readonly Lazy<CommerceData> _current = new(Load);
    public static CommerceData Current => _current.Value;

    public List<CurrencyData> Currencies { get; set; } = [];
    public List<CountryData> Countries { get; set; } = [];
    public List<MarketData> Markets { get; set; } = [];
    public SiteData Site { get; set; }
    public List<MediaData> Media { get; set; } = [];
    public List<EntryData> Catalog { get; set; } = [];
    public List<PriceTypeData> PriceTypes { get; set; } = [];
    public List<PriceData> Prices { get; set; } = [];
    public List<WarehouseData> Warehouses { get; set; } = [];
    public List<InventoryData> Inventory { get; set; } = [];
    public List<CampaignData> Campaigns { get; set; } = [];
    public List<PromotionDataRow> Promotions { get; set; } = [];
    public List<ShippingOptionData> ShippingOptions { get; set; } = [];
    public List<ShippingMethodData> ShippingMethods { get; set; } = [];
    public List<PaymentMethodData> PaymentMethods { get; set; } = [];
    public List<ContactData> Contacts { get; set; } = [];
    public List<OrganizationData> Organizations { get; set; } = [];

    /// <summary>The order store: carts and purchase orders by their order group id.</summary>
    [JsonIgnore]
    public Dictionary<int, EPiServer.Commerce.Order.IOrderGroup> Orders { get; } = [];

    /// <summary>The contact store, filled from the data's contacts and by SaveChanges.</summary>
    [JsonIgnore]
    public List<Customers.CustomerContact> SavedContacts { get; } = [];

    [JsonIgnore]
    public object SyncRoot { get; } = new();

    /// <summary>
    /// The counter starts at zero, so the first id is 1, and it starts again with each process
    /// because nothing is written back; the platform's database keeps its ids across restarts.
    /// </summary>
    private int _lastId;

    /// <summary>Unique, positive ids for orders and their parts, as a store's identity column.</summary>
    public int NextId() => Interlocked.Increment(ref _lastId);

    public EntryData FindEntry(string code) => Catalog.FirstOrDefault(e => e.Code == code);

    private static CommerceData Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "commerce-data.json");
        var data = JsonSerializer.Deserialize<CommerceData>(File.ReadAllText(path), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        });
        foreach (var contact in data.Contacts)
        {
            data.SavedContacts.Add(Customers.CustomerContact.FromData(contact));
        }
        return data;
    }
}

public class CurrencyData { public string Code { get; set; } public string Symbol { get; set; } }
public class CountryData { public int Id { get; set; } public string Code { get; set; } public string Name { get; set; } }

public class MarketData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public string DefaultLanguage { get; set; }
    public List<string> Languages { get; set; } = [];
    public string DefaultCurrency { get; set; }
    public List<string> Currencies { get; set; } = [];
    public List<string> Countries { get; set; } = [];
    public bool PricesIncludeTax { get; set; }
}

public class SiteData
{
    public string Name { get; set; }
    public string SiteUrl { get; set; }
    public List<HostData> Hosts { get; set; } = [];
}

public class HostData
{
    public string Name { get; set; }
    public string Url { get; set; }
    public string Language { get; set; }
    public EPiServer.Web.HostDefinitionType Type { get; set; }
}

public class MediaData { public int Id { get; set; } public string Name { get; set; } public bool IsImage { get; set; } }

public class EntryData
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Type { get; set; }
    public string Parent { get; set; }
    public string Name { get; set; }
    public decimal? MinQuantity { get; set; }
    public decimal? MaxQuantity { get; set; }
    /// <summary>The markets the entry is sold in; none listed means every market.</summary>
    public List<string> Markets { get; set; } = [];
    public List<int> Media { get; set; } = [];
}

public class PriceTypeData { public int Type { get; set; } public string Name { get; set; } public string Description { get; set; } }

public class PriceData
{
    public string Code { get; set; }
    public string Market { get; set; }
    public string Currency { get; set; }
    public int Type { get; set; }
    public string PriceCode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal MinQuantity { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
}

public class WarehouseData { public string Code { get; set; } public string Name { get; set; } public bool IsDefault { get; set; } }

public class InventoryData
{
    public string Code { get; set; }
    public string Warehouse { get; set; }
    public decimal PurchaseAvailableQuantity { get; set; }
    public DateTime PurchaseAvailableUtc { get; set; }
    public decimal PreorderAvailableQuantity { get; set; }
    public DateTime PreorderAvailableUtc { get; set; }
    public decimal BackorderAvailableQuantity { get; set; }
    public DateTime BackorderAvailableUtc { get; set; }
}

public class CampaignData { public int Id { get; set; } public string Name { get; set; } public DateTime? ValidFrom { get; set; } public DateTime? ValidUntil { get; set; } }

public class PromotionDataRow
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Campaign { get; set; }
    public bool UseCampaignDate { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public EPiServer.Commerce.Marketing.DiscountType Target { get; set; }
    public List<string> Entries { get; set; } = [];
    public EPiServer.Commerce.Marketing.RewardType Reward { get; set; }
    public decimal Amount { get; set; }
    public string CouponCode { get; set; }
}

public class ShippingOptionData { public Guid Id { get; set; } public string Name { get; set; } public string ClassName { get; set; } }

public class ShippingMethodData
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public List<string> Languages { get; set; } = [];
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int Ordering { get; set; }
    public decimal BasePrice { get; set; }
    public Guid Option { get; set; }
    public List<int> Countries { get; set; } = [];
}

public class PaymentMethodData
{
    public Guid Id { get; set; }
    public string SystemKeyword { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Language { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int Ordering { get; set; }
    public List<string> Markets { get; set; } = [];
}

public class OrganizationData { public Guid Id { get; set; } public string CustomerGroup { get; set; } }

public class ContactData
{
    public Guid Id { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string FullName { get; set; }
    public string CustomerGroup { get; set; }
}
