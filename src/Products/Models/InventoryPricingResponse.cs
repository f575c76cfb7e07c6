/*
 * Response shape that returns, per SKU and warehouse, quantity bounds, prices per currency with an
 * optional discount, and inventory entries. The constructors start every list empty, so the lists
 * are empty rather than null unless a caller sets them otherwise.
 */
using EPiServer.Core;
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Products.Models;
public record InventoryPricingResponse
{
    [Required]
    public List<SkuWithPriceAndInventory> SkuWithPriceAndInventory { get; set; }

    public InventoryPricingResponse()
    {
        SkuWithPriceAndInventory = [];
    }
}

public record SkuWithPriceAndInventory
{
    public required string Sku { get; set; }
    public decimal MinQuantity { get; set; }
    public decimal MaxQuantity { get; set; }
    public required string Warehouse { get; set; }

    public List<Pricing>? Pricing { get; set; }
    public List<Inventory>? Inventory { get; set; }

    /// <summary>
    /// Pricing and Inventory are nullable but start empty, and an object initializer that assigns
    /// them replaces these lists.
    /// </summary>
    public SkuWithPriceAndInventory()
    {
        Pricing = [];
        Inventory = [];
    }
}
public record Pricing
{
    public required string CurrencyCode { get; set; }
    public required string CurrencySymbol { get; set; }
    public decimal ListPrice { get; set; }
    public decimal SalesPrice { get; set; }
    public Discount? Discount { get; set; }
}
public record Discount
{
    public required ContentReference Product { get; set; }
    public decimal Price { get; set; }
    public string? Description { get; set; }
    public DateTime? ExpiryDate { get; set; }

    public Discount()
    {
        // Description starts empty rather than null, and an object initializer that sets it, as
        // the discount lookup does, overrides this default.
        Description = string.Empty;
    }
}
