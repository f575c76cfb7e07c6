/*
 * Returns the offered payment methods as one list that must be supplied at creation.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models
{
    public record PaymentsMethodsResponse
    {
        [Required]
        public required List<PaymentMethod> PaymentMethods { get; init; }
    }
}
