/*
 * Request body for inventory and pricing: market and currency are mandatory, and the warehouse is
 * optional.
 */
using EPiServer.Core;
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Products.Models;
public record InventoryPricingRequest
{
    [Required]
    public required string MarketId { get; set; }
    [Required]
    public required string CurrencyCode { get; set; }
    public string? Warehouse { get; set; }
}
