/*
 * Describes one item line of a cart: its SKU, display name, quantity, prices, tax, entry discount,
 * image and extra data. Every value is a plain settable property with no calculation, so
 * consistency between quantity, prices and TotalPrice is up to the code that fills the record. Sku
 * has no initializer and stays null until set, while DisplayName, ImageUrl and MetaData start
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents a cart line item.
/// </summary>
public record CartLine
{
    /// <summary>
    /// The order group id of the order in the commerce backend order repository tables
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// The Sku id of the cart line
    /// </summary>
    [Required]
    public string Sku { get; set; }

    /// <summary>
    /// The name of the cart line
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The quantity of the cart line
    /// </summary>
    public decimal Qty { get; set; }

    /// <summary>
    /// The original price of the item added to the cart
    /// </summary>
    public decimal PlacedPrice { get; set; }

    /// <summary>
    /// The price of the item added to the cart including any discounts
    /// </summary>
    public decimal DiscountedPrice { get; set; }

    /// <summary>
    /// Holds the tax amount for this line. Like the other prices, it is only stored, never derived
    /// from Qty or DiscountedPrice here.
    /// </summary>
    public decimal SalesTax { get; set; }

    /// <summary>
    /// The total price of the cart line used for charging customer 
    /// </summary>
    public decimal TotalPrice { get; set; }

    /// <summary>
    /// The calculated price adjustment from catalog and order entry promotions
    /// </summary>
    public decimal EntryDiscount { get; set; }

    /// <summary>
    /// The image url of the cart line
    /// </summary>
    public string ImageUrl { get; set; } = string.Empty;

    /// <summary>
    /// Additional meta data/properties associated with the order form
    /// </summary>
    public List<MetaData> MetaData { get; set; } = [];
}
