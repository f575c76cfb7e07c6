// Stand-in for the commerce platform: market ids, currencies, money and the market service, read
// from commerce-data.json.
using System.Globalization;
using Mediachase.Commerce.Core;

namespace Mediachase.Commerce
{
    public sealed record MarketId(string Value)
    {
        public static readonly MarketId Default = new("DEFAULT");

        public static implicit operator MarketId(string value) => new(value);

        public override string ToString() => Value;
    }

    public sealed class Currency
    {
        /// <summary>
        /// The symbol comes from commerce-data.json, or is the code itself when the code is not
        /// listed there, and no other number format is set. The platform's Currency builds its
        /// format from a culture for the currency.
        /// </summary>
        public Currency(string currencyCode)
        {
            CurrencyCode = currencyCode;
            var symbol = CommerceData.Current.Currencies.FirstOrDefault(c => c.Code == currencyCode)?.Symbol ?? currencyCode;
            Format = new NumberFormatInfo { CurrencySymbol = symbol };
        }

        public string CurrencyCode { get; }
        public NumberFormatInfo Format { get; }

        public static implicit operator Currency(string currencyCode) => new(currencyCode);
        public static implicit operator string(Currency currency) => currency?.CurrencyCode;

        public override string ToString() => CurrencyCode;
    }

    public readonly record struct Money(decimal Amount, Currency Currency);

    public interface IMarket
    {
        MarketId MarketId { get; }
        bool IsEnabled { get; }
        string MarketName { get; }
        CultureInfo DefaultLanguage { get; }
        IEnumerable<CultureInfo> Languages { get; }
        Currency DefaultCurrency { get; }
        IEnumerable<Currency> Currencies { get; }
        IEnumerable<string> Countries { get; }
        bool PricesIncludeTax { get; }
    }

    public interface ICurrentMarket
    {
        IMarket GetCurrentMarket();
        void SetCurrentMarket(MarketId marketId);
    }

    public class InMemoryMarket(MarketData data) : IMarket
    {
        public MarketId MarketId { get; } = data.Id;
        public bool IsEnabled => data.Enabled;
        public string MarketName => data.Name;
        public CultureInfo DefaultLanguage { get; } = CultureInfo.GetCultureInfo(data.DefaultLanguage);
        public IEnumerable<CultureInfo> Languages => data.Languages.Select(CultureInfo.GetCultureInfo);
        public Currency DefaultCurrency => data.DefaultCurrency;
        public IEnumerable<Currency> Currencies => data.Currencies.Select(c => new Currency(c));
        public IEnumerable<string> Countries => data.Countries;
        public bool PricesIncludeTax => data.PricesIncludeTax;
    }
}

namespace Mediachase.Commerce.Markets
{
    public interface IMarketService
    {
        IEnumerable<IMarket> GetAllMarkets();
        IMarket GetMarket(MarketId marketId);
    }

    public class InMemoryMarketService : IMarketService
    {
        public IEnumerable<IMarket> GetAllMarkets() => CommerceData.Current.Markets.Select(m => new InMemoryMarket(m));

        public IMarket GetMarket(MarketId marketId) =>
            GetAllMarkets().FirstOrDefault(m => string.Equals(m.MarketId.Value, marketId?.Value, StringComparison.OrdinalIgnoreCase));
    }
}
