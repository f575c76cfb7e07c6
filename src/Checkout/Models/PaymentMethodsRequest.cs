/*
 * Carries the market, language and cart whose payment methods are asked for, with each field
 * marked required for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models
{
    public record PaymentMethodsRequest
    {
        [Required]
        public required string MarketId { get; init; }

        [Required]
        public required string LanguageId { get; init; }

        [Required]
        public int CartId { get; init; }
    }
}
