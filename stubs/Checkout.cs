// Stand-in for the commerce platform: shipping and payment methods and countries, read from
// commerce-data.json, the base-price shipping plug-in, and the payment handlers. Payment
// processing is a billing service and is not rebuilt: its processor answers every payment unpaid.
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal.DataAccess;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Orders.Dto;

namespace Mediachase.Commerce.Orders
{
    public enum PaymentStatus { Pending, Processing, Processed, Failed }

    public enum TransactionType { Authorization, Capture, Sale, Credit, Void, Other }

    public class OrderNote : IOrderNote
    {
        public int? OrderNoteId { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public DateTime Created { get; set; }
    }

    public class ShippingRate(Guid id, string name, Money money)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public Money Money { get; } = money;
    }

    public interface IShippingPlugin
    {
        ShippingRate GetRate(IMarket market, Guid methodId, IShipment shipment, ref string message);
    }

    /// <summary>Prices a shipping method at its base price, in the market's currency.</summary>
    public class BasePriceShippingPlugin : IShippingPlugin
    {
        internal static decimal? BasePrice(Guid methodId) =>
            CommerceData.Current.ShippingMethods.FirstOrDefault(m => m.Id == methodId)?.BasePrice;

        public ShippingRate GetRate(IMarket market, Guid methodId, IShipment shipment, ref string message)
        {
            var method = CommerceData.Current.ShippingMethods.FirstOrDefault(m => m.Id == methodId);
            if (method is null)
            {
                message = "The shipping method is not known.";
                return null;
            }
            return new ShippingRate(method.Id, method.Name, new Money(method.BasePrice, market.DefaultCurrency));
        }
    }
}

namespace Mediachase.Commerce.Orders.Dto
{
    public class ShippingMethodDto
    {
        public ShippingMethodDataTable ShippingMethod { get; } = [];
        public ShippingOptionDataTable ShippingOption { get; } = [];

        public class ShippingMethodDataTable : List<ShippingMethodRow>;

        public class ShippingOptionDataTable : List<ShippingOptionRow>
        {
            public ShippingOptionRow FindByShippingOptionId(Guid shippingOptionId) => Find(o => o.ShippingOptionId == shippingOptionId);
        }

        public class ShippingMethodRow
        {
            public Guid ShippingMethodId { get; init; }
            public Guid ShippingOptionId { get; init; }
            public string Name { get; init; }
            public string DisplayName { get; init; }
            public string LanguageId { get; init; }
            public bool IsActive { get; init; }
            public bool IsDefault { get; init; }
            public int Ordering { get; init; }
            public decimal BasePrice { get; init; }
            internal ShippingCountryRow[] Countries { get; init; } = [];

            public ShippingCountryRow[] GetShippingCountryRows() => Countries;
        }

        public class ShippingCountryRow
        {
            public Guid ShippingMethodId { get; init; }
            public int CountryId { get; init; }
        }

        public class ShippingOptionRow
        {
            public Guid ShippingOptionId { get; init; }
            public string Name { get; init; }
            public string ClassName { get; init; }
        }
    }

    public class PaymentMethodDto
    {
        public List<PaymentMethodRow> PaymentMethod { get; } = [];

        public class PaymentMethodRow
        {
            public Guid PaymentMethodId { get; init; }
            public string SystemKeyword { get; init; }
            public string Name { get; init; }
            public string Description { get; init; }
            public string LanguageId { get; init; }
            public bool IsActive { get; init; }
            public bool IsDefault { get; init; }
            public int Ordering { get; init; }
        }
    }

    public class CountryDto
    {
        public List<CountryRow> Country { get; } = [];

        public class CountryRow
        {
            public int CountryId { get; init; }
            public string Code { get; init; }
            public string Name { get; init; }
        }
    }
}

namespace Mediachase.Commerce.Orders.Managers
{
    public static class ShippingManager
    {
        /// <summary>Every shipping method, active or not, in the given language.</summary>
        public static ShippingMethodDto GetShippingMethods(string languageId)
        {
            var data = CommerceData.Current;
            var dto = new ShippingMethodDto();
            foreach (var method in data.ShippingMethods.Where(m => m.Languages.Contains(languageId, StringComparer.OrdinalIgnoreCase)))
            {
                dto.ShippingMethod.Add(new ShippingMethodDto.ShippingMethodRow
                {
                    ShippingMethodId = method.Id,
                    ShippingOptionId = method.Option,
                    Name = method.Name,
                    DisplayName = method.DisplayName,
                    LanguageId = languageId,
                    IsActive = method.IsActive,
                    IsDefault = method.IsDefault,
                    Ordering = method.Ordering,
                    BasePrice = method.BasePrice,
                    Countries = method.Countries.Select(c => new ShippingMethodDto.ShippingCountryRow { ShippingMethodId = method.Id, CountryId = c }).ToArray()
                });
            }
            dto.ShippingOption.AddRange(data.ShippingOptions.Select(o => new ShippingMethodDto.ShippingOptionRow
            {
                ShippingOptionId = o.Id,
                Name = o.Name,
                ClassName = o.ClassName
            }));
            return dto;
        }
    }

    public static class PaymentManager
    {
        private static PaymentMethodDto ToDto(IEnumerable<PaymentMethodData> methods)
        {
            var dto = new PaymentMethodDto();
            dto.PaymentMethod.AddRange(methods.Select(m => new PaymentMethodDto.PaymentMethodRow
            {
                PaymentMethodId = m.Id,
                SystemKeyword = m.SystemKeyword,
                Name = m.Name,
                Description = m.Description,
                LanguageId = m.Language,
                IsActive = m.IsActive,
                IsDefault = m.IsDefault,
                Ordering = m.Ordering
            }));
            return dto;
        }

        public static PaymentMethodDto GetPaymentMethod(Guid paymentMethodId) =>
            ToDto(CommerceData.Current.PaymentMethods.Where(m => m.Id == paymentMethodId));

        public static PaymentMethodDto GetPaymentMethodBySystemName(string systemKeyword, string languageId, string marketId) =>
            ToDto(CommerceData.Current.PaymentMethods.Where(m => m.SystemKeyword == systemKeyword
                && string.Equals(m.Language, languageId, StringComparison.OrdinalIgnoreCase)
                && m.Markets.Contains(marketId, StringComparer.OrdinalIgnoreCase)));

        /// <summary>Every payment method of the market, in every language, active or not.</summary>
        public static PaymentMethodDto GetPaymentMethodsByMarket(string marketId) =>
            ToDto(CommerceData.Current.PaymentMethods.Where(m => m.Markets.Contains(marketId, StringComparer.OrdinalIgnoreCase)));
    }

    public static class CountryManager
    {
        /// <summary>
        /// The returnInactive argument is ignored in this stub, and every country with the code is
        /// returned. The commerce platform's CountryManager leaves inactive countries out when it
        /// is false.
        /// </summary>
        public static CountryDto GetCountry(string countryCode, bool returnInactive)
        {
            var dto = new CountryDto();
            dto.Country.AddRange(CommerceData.Current.Countries
                .Where(c => string.Equals(c.Code, countryCode, StringComparison.OrdinalIgnoreCase))
                .Select(c => new CountryDto.CountryRow { CountryId = c.Id, Code = c.Code, Name = c.Name }));
            return dto;
        }
    }
}

namespace Mediachase.Commerce.Plugins.Payment
{
    /// <summary>The handler of one payment method keyword: makes payments of that method.</summary>
    public class KeywordPaymentMethod(string systemKeyword) : IPaymentMethod
    {
        public string SystemKeyword { get; } = systemKeyword;

        public IPayment CreatePayment(decimal amount, IOrderGroup orderGroup)
        {
            var methods = CommerceData.Current.PaymentMethods.Where(m => m.SystemKeyword == SystemKeyword).ToList();
            var method = methods.FirstOrDefault(m => m.Markets.Contains(orderGroup.MarketId.Value, StringComparer.OrdinalIgnoreCase)) ?? methods.First();
            return new InMemoryPayment { PaymentMethodId = method.Id, PaymentMethodName = method.Name, Amount = amount };
        }
    }

    /// <summary>Stand-in for the payment gateway: no billing service is reached, so nothing is ever paid.</summary>
    public class UnpaidPaymentProcessor : IPaymentProcessor
    {
        public PaymentProcessingResult ProcessPayment(IOrderGroup orderGroup, IPayment payment, IShipment shipment) =>
            new(false, "No payment gateway is connected to the stand-in; the payment is not processed.");
    }
}
