/*
 * Describes one market's currency, code, language and display name plus its countries; the four
 * strings must be set at creation and Countries starts empty.
 */
using System.ComponentModel.DataAnnotations;
using Talrolor.CommerceApi.Features.Cart.Models;

namespace Talrolor.CommerceApi.Features.Markets.Models;

public record MarketDetails
{
    [Required]
    public required string Currency { get; init; }

    [Required]
    public required string Market { get; init; }

    [Required]
    public required string Language { get; init; }

    [Required]
    public required string MarketName { get; init; }

    [Required]
    public List<Country> Countries { get; init; } = [];
}
