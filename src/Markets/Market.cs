/*
 * Holds the request and response shapes for the markets API. Market flattens a commerce market
 * into strings, flags and string lists. MarketRequest carries the address to match plus optional
 * metadata. MarketResponse wraps the matched market details.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Markets;

public record class Market
{
    public required string MarketId { get; init; }

    public bool IsEnabled { get; init; }

    public required string MarketName { get; init; }

    public required string DefaultLanguage { get; init; }

    public required IEnumerable<string> Languages { get; init; }

    public required string DefaultCurrency { get; init; }

    public required List<string> Currencies { get; init; }

    public required List<string> Countries { get; init; }

    public bool PricesIncludeTax { get; init; }

    /// <summary>
    /// Formed from a site host's absolute URI followed by the lowercased default language and a
    /// slash.
    /// </summary>
    public required string MarketUrl { get; init; }
}

public record class MarketRequest
{
    [Required]
    public required string RequestUrl { get; init; }

    public Dictionary<string, string>? MetaData { get; init; }
}

public record class MarketResponse
{
    [Required]
    public required Talrolor.CommerceApi.Features.Markets.Models.MarketDetails MarketDetails { get; init; }
}
