namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// A currency as the API shows it: its ISO code and its symbol.
/// </summary>
public record Currency
{
    public Currency(Mediachase.Commerce.Currency currency)
    {
        Code = currency.CurrencyCode;
        Symbol = currency.Format.CurrencySymbol;
    }

    public string Code { get; init; }

    public string Symbol { get; init; }
}
