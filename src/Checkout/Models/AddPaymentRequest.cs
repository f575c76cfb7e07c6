/*
 * Request body for placing a payment on a cart. It carries the payment method id and amount, an
 * optional billing address or a flag to reuse the shipping address, and card processor results.
 */
using System.ComponentModel.DataAnnotations;
using Talrolor.CommerceApi.Features.Cart.Models;

namespace Talrolor.CommerceApi.Features.Checkout.Models;

/// <summary>
/// Only PaymentMethodId and Amount carry [Required]; every other member is nullable and may be left
/// out of the body. PaymentMethodId is the Guid that
/// PaymentMethodInstanceService.GetPaymentMethodInstance resolves to a handler.
/// </summary>
public record AddPaymentRequest
{
    /// <summary>
    /// Payment method id
    /// </summary>
    [Required]
    public Guid PaymentMethodId { get; set; }

    /// <summary>
    /// Total amount that is being placed on this payment
    /// </summary>
    [Required]
    public decimal Amount { get; set; }

    /// <summary>
    /// Is billing address same as shipping address
    /// </summary>
    public bool? UseShippingAddress { get; set; }

    /// <summary>
    /// Billing address
    /// </summary>
    public CommerceAddress? BillingAddress { get; set; }

    /// <summary>
    /// The authorization code if paymentMethodID is type CreditCard
    /// </summary>
    public string? AuthorizationCode { get; set; }

    /// <summary>
    /// The provider transaction identifier if paymentMethodID is type CreditCard
    /// </summary>
    public string? ProviderTransactionID { get; set; }

    /// <summary>
    /// The validation code if paymentMethodID is type CreditCard
    /// </summary>
    public string? ValidationCode { get; set; }

    /// <summary>
    /// The status if paymentMethodID is type CreditCard
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Transaction id of payment
    /// </summary>
    public string? TransactionID { get; set; }

    /// <summary>
    /// Transaction type of payment
    /// </summary>
    public string? TransactionType { get; set; }
}
