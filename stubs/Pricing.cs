// Stand-in for the commerce platform: price types, the price service, warehouses and inventory,
// read from commerce-data.json.
using EPiServer.Commerce.Order;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Core;

namespace Mediachase.Commerce.Pricing
{
    public class CustomerPricing(CustomerPricing.PriceType priceTypeId, string priceCode)
    {
        public enum PriceType { AllCustomers = 0, UserName = 1, PriceGroup = 2 }

        public static readonly CustomerPricing AllCustomers = new(PriceType.AllCustomers, string.Empty);

        public PriceType PriceTypeId { get; } = priceTypeId;
        public string PriceCode { get; } = priceCode ?? string.Empty;
    }

    /// <summary>
    /// This stub's PriceFilter has only currencies and customer pricings, unlike the platform's,
    /// which also has a quantity and a ReturnCustomerPricing flag, so GetPrices here never filters
    /// on MinQuantity.
    /// </summary>
    public class PriceFilter
    {
        public IEnumerable<Currency> Currencies { get; set; } = [];
        /// <summary>The customer pricings to return; none given restricts nothing.</summary>
        public IEnumerable<CustomerPricing> CustomerPricing { get; set; } = [];
    }

    public interface IPriceValue
    {
        CatalogKey CatalogKey { get; }
        MarketId MarketId { get; }
        CustomerPricing CustomerPricing { get; }
        Money UnitPrice { get; }
        decimal MinQuantity { get; }
        DateTime? ValidFrom { get; }
        DateTime? ValidUntil { get; }
    }

    public class PriceValue(PriceData data) : IPriceValue
    {
        public CatalogKey CatalogKey { get; } = new(data.Code);
        public MarketId MarketId { get; } = data.Market;
        public CustomerPricing CustomerPricing { get; } = new((CustomerPricing.PriceType)data.Type, data.PriceCode);
        public Money UnitPrice { get; } = new(data.UnitPrice, data.Currency);
        public decimal MinQuantity => data.MinQuantity;
        public DateTime? ValidFrom => data.ValidFrom;
        public DateTime? ValidUntil => data.ValidUntil;
    }

    /// <summary>
    /// Only GetPrices is declared in this stub, while the platform's IPriceService also has methods
    /// to read and save catalog entry prices.
    /// </summary>
    public interface IPriceService
    {
        IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter);
    }

    public class InMemoryPriceService : IPriceService
    {
        public IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter)
        {
            var codes = catalogKeys.Select(k => k.CatalogEntryCode).ToHashSet();
            var currencies = (filter.Currencies ?? []).Select(c => c.CurrencyCode).ToList();
            var pricings = (filter.CustomerPricing ?? []).ToList();

            return CommerceData.Current.Prices
                .Where(p => codes.Contains(p.Code)
                    && string.Equals(p.Market, market.Value, StringComparison.OrdinalIgnoreCase)
                    && (currencies.Count == 0 || currencies.Contains(p.Currency, StringComparer.OrdinalIgnoreCase))
                    && (pricings.Count == 0 || pricings.Any(c => (int)c.PriceTypeId == p.Type && string.Equals(c.PriceCode, p.PriceCode, StringComparison.OrdinalIgnoreCase)))
                    && (p.ValidFrom is null || p.ValidFrom <= validOn)
                    && (p.ValidUntil is null || validOn < p.ValidUntil))
                .Select(p => (IPriceValue)new PriceValue(p))
                .ToList();
        }
    }

    public class PriceTypeDefinition
    {
        public string Name { get; init; }
        public string Description { get; init; }
    }

    public class PriceTypeConfiguration
    {
        public static PriceTypeConfiguration Instance { get; } = new();

        public IDictionary<CustomerPricing.PriceType, PriceTypeDefinition> PriceTypeDefinitions =>
            CommerceData.Current.PriceTypes.ToDictionary(
                t => (CustomerPricing.PriceType)t.Type,
                t => new PriceTypeDefinition { Name = t.Name, Description = t.Description });
    }
}

namespace Mediachase.Commerce.Inventory
{
    /// <summary>
    /// This stub gives a warehouse only a code, name and default flag, unlike the platform's, which
    /// also carries contact details and active, primary, pickup and delivery flags.
    /// </summary>
    public interface IWarehouse
    {
        string Code { get; }
        string Name { get; }
        bool IsDefault { get; }
    }

    /// <summary>
    /// Only the default warehouse can be fetched in this stub, while the platform's repository also
    /// lists, gets, saves and deletes warehouses.
    /// </summary>
    public interface IWarehouseRepository
    {
        IWarehouse GetDefaultWarehouse();
    }

    public class InMemoryWarehouse(WarehouseData data) : IWarehouse
    {
        public string Code => data.Code;
        public string Name => data.Name;
        public bool IsDefault => data.IsDefault;
    }

    public class InMemoryWarehouseRepository : IWarehouseRepository
    {
        public IWarehouse GetDefaultWarehouse()
        {
            var warehouse = CommerceData.Current.Warehouses.FirstOrDefault(w => w.IsDefault);
            return warehouse is null ? null : new InMemoryWarehouse(warehouse);
        }
    }
}

namespace Mediachase.Commerce.InventoryService
{
    public class InventoryRecord
    {
        public string CatalogEntryCode { get; init; }
        public string WarehouseCode { get; init; }
        public decimal PurchaseAvailableQuantity { get; init; }
        public DateTime PurchaseAvailableUtc { get; init; }
        public decimal PreorderAvailableQuantity { get; init; }
        public DateTime PreorderAvailableUtc { get; init; }
        public decimal BackorderAvailableQuantity { get; init; }
        public DateTime BackorderAvailableUtc { get; init; }

        /// <summary>Pre-ordering is open from its date until the entry can be bought.</summary>
        public bool CanPreorder(DateTime now) => PreorderAvailableQuantity > 0 && PreorderAvailableUtc <= now && now < PurchaseAvailableUtc;

        public bool CanBackorder(DateTime now) => BackorderAvailableQuantity > 0 && BackorderAvailableUtc <= now;
    }

    /// <summary>
    /// Only QueryByEntry is declared in this stub, while the platform's inventory service also
    /// gets, saves, adjusts and requests inventory.
    /// </summary>
    public interface IInventoryService
    {
        IEnumerable<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes);
    }

    public class InMemoryInventoryService : IInventoryService
    {
        public IEnumerable<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes)
        {
            var codes = catalogEntryCodes.ToHashSet();
            return CommerceData.Current.Inventory.Where(i => codes.Contains(i.Code)).Select(i => new InventoryRecord
            {
                CatalogEntryCode = i.Code,
                WarehouseCode = i.Warehouse,
                PurchaseAvailableQuantity = i.PurchaseAvailableQuantity,
                PurchaseAvailableUtc = i.PurchaseAvailableUtc,
                PreorderAvailableQuantity = i.PreorderAvailableQuantity,
                PreorderAvailableUtc = i.PreorderAvailableUtc,
                BackorderAvailableQuantity = i.BackorderAvailableQuantity,
                BackorderAvailableUtc = i.BackorderAvailableUtc
            }).ToList();
        }
    }
}
