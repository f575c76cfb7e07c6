/*
 * Model of a payment with the payment method's id and name, its billing address, the amount placed
 * on it and the card transaction details.
 */
using Talrolor.CommerceApi.Features.Cart.Models;

namespace Talrolor.CommerceApi.Features.Checkout.Models;

/// <summary>
/// Unlike AddPaymentRequest, every string here and the billing address are required members, so the
/// compiler rejects an object initializer that leaves any of them out. Id, PaymentMethodId and
/// Amount fall back to zero or the empty Guid when they are not set.
/// </summary>
public class Payment
{
    /// <summary>
    /// Payment Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Payment method id
    /// </summary>
    public Guid PaymentMethodId { get; set; }

    /// <summary>
    /// Payment method name
    /// </summary>
    public required string PaymentMethodName { get; set; }

    /// <summary>
    /// Billing address
    /// </summary>
    public required CommerceAddress BillingAddress { get; set; }

    /// <summary>
    /// Total amount that is being placed on this payment
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// The authorization code if paymentMethodID is type CreditCard
    /// </summary>
    public required string AuthorizationCode { get; set; }

    /// <summary>
    /// The provider transaction identifier if paymentMethodID is type CreditCard
    /// </summary>
    public required string ProviderTransactionID { get; set; }

    /// <summary>
    /// The status if paymentMethodID is type CreditCard
    /// </summary>
    public required string Status { get; set; }

    /// <summary>
    /// Transaction id of payment
    /// </summary>
    public required string TransactionID { get; set; }

    /// <summary>
    /// Transaction type of payment
    /// </summary>
    public required string TransactionType { get; set; }

    /// <summary>
    /// The validation code if paymentMethodID is type CreditCard
    /// </summary>
    public required string ValidationCode { get; set; }
}
