/*
 * Response body wrapping a single customer, which must be present in the payload.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Customer.Models;

public record CustomerResponse
{
    [Required]
    public required Customer Customer { get; init; }
}
