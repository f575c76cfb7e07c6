/*
 * Defines the checkout data shapes: a shipping-method lookup request and its reply, and a payment
 * update request, with attributes that model validation checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models;

/// <summary>
/// Request DTO for getting shipping methods for a cart.
/// </summary>
public record ShippingMethodsRequest
{
    /// <summary>
    /// The required keyword forces a value at construction, and [Required] also rejects null or
    /// empty strings during validation.
    /// </summary>
    [Required]
    public required string MarketId { get; init; }

    [Required]
    public required string ShippingCountry { get; init; }

    [Required]
    public int CartId { get; init; }
}

/// <summary>
/// Response DTO for shipping methods.
/// </summary>
public record ShippingMethodsResponse
{
    [Required]
    public required List<ShippingMethod> ShippingMethods { get; init; }
}

/// <summary>
/// Request DTO for updating payment transaction.
/// </summary>
public record UpdatePaymentRequest
{
    public string? AuthorizationCode { get; set; }
    public string? ProviderTransactionID { get; set; }
    public string? ValidationCode { get; set; }

    /// <summary>
    /// Status is the only field validation demands; all codes and IDs may stay null.
    /// </summary>
    [Required]
    public required string Status { get; set; }
    public string? TransactionID { get; set; }
    public string? TransactionType { get; set; }
}
