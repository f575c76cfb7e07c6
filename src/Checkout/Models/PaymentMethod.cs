/*
 * Describes one payment method offered at checkout; the three strings must be set by object
 * initializers, while other members default to zero values.
 */
namespace Talrolor.CommerceApi.Features.Checkout.Models
{
    public record PaymentMethod
    {
        public Guid PaymentMethodId { get; set; }

        public required string SystemKeyword { get; set; }

        public required string FriendlyName { get; set; }

        public required string Description { get; set; }

        public bool IsDefault { get; set; }

        public int Order { get; set; }
    }
}
