/*
 * Describes one shipping option with its display name, class name, price and sort order; both
 * strings must be set by object initializers.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models
{
    public record ShippingMethod
    {
        [Required]
        public required string DisplayName { get; init; }

        [Required]
        public required string ClassName { get; init; }

        [Required]
        public decimal Price { get; init; }

        [Required]
        public int Order { get; init; }
        [Required]
        public Guid Id { get; init; }

        [Required]
        public bool IsDefault { get; init; }
    }
}
