/*
 * Response wrapping a list of markets, empty by default.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Markets.Models;

public record MarketsResponse
{
    [Required]
    public List<Market> Markets { get; set; } = [];
}
