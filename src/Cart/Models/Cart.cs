/*
 * Holds the state of one shopping cart as a record: its identity, owner, market and currency, its
 * price, tax, discount and shipping totals, and lists of extra data, order forms and notes.
 * Nothing here computes the totals. They are plain settable decimals, so their relation to the
 * forms and lines depends entirely on the code that fills them. Id, Name, Market and Currency are
 * init-only, so they are fixed once construction and any object initializer finish. The three
 * lists start empty rather than null.
 */
using System.ComponentModel.DataAnnotations;
using Mediachase.Commerce;

namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents a shopping cart containing items, pricing information, and order management capabilities.
/// </summary>
/// <remarks>
/// <para>
/// The <see cref="Cart"/> class encapsulates all information about a shopping cart including its identification,
/// pricing totals, and items (order forms). It supports multiple order forms which allows for split shipments
/// or different shipping addresses within a single cart.
/// </para>
/// <para>
/// Key features:
/// - Multiple pricing totals: Total, SubTotal, OrderDiscount, Tax, Shipping, and ShippingDiscount
/// - Metadata support for storing custom information
/// - Multiple order forms for split shipments or different delivery addresses
/// - Notes system for cart-level annotations
/// </para>
/// </remarks>
public record Cart
{
    /// <summary>
    /// The order group id of the order in the commerce backend order repository tables
    /// </summary>
    [Required]
    public int Id { get; init; }

    /// <summary>
    /// The name of the cart
    /// </summary>
    [Required]
    public string Name { get; init; }

    /// <summary>
    /// The Id of the customer who owns the cart
    /// </summary>
    public Guid CustomerId { get; set; }

    /// <summary>
    /// The market in which the order was placed
    /// </summary>
    [Required]
    public required string Market { get; init; }

    /// <summary>
    /// The currency with which the order was bought (purchase currency)
    /// </summary>
    [Required]
    public Currency Currency { get; init; }

    /// <summary>
    /// The sum of the 
    /// - All tax
    /// - Sip array  price quantity
    /// </summary>
    public decimal TotalPrice { get; set; }

    /// <summary>
    /// The current subtotal for the specified cart. 
    /// This total includes any discounted pricing, but the extended price on orderForms is recalculated before the Subtotal is calculated 
    /// </summary>
    public decimal SubTotalPrice { get; set; }

    /// <summary>
    /// The total amount of discount that is applied to the entire cart
    /// </summary>
    public decimal OrderDiscountTotal { get; set; }

    /// <summary>
    /// The total amount of taxes that are applied to the entire cart
    /// </summary>
    public decimal TaxTotal { get; set; }

    /// <summary>
    /// The total cost of shipping associated with the cart
    /// </summary>
    public decimal ShippingTotal { get; set; }

    /// <summary>
    /// The total amount of discount applied to shipping
    /// </summary>
    public decimal ShippingDiscountTotal { get; set; }

    /// <summary>
    /// The total amount of order cost without shipping taxes
    /// </summary>
    public decimal ShippingSubTotal { get; set; }

    /// <summary>
    /// The date and time when the cart was last modified
    /// </summary>
    public DateTime? LastUpdated { get; set; }

    /// <summary>
    /// Additional meta data/properties associated with the order
    /// </summary>
    public List<MetaData> MetaData { get; set; } = [];

    /// <summary>
    /// Gets or sets a array of order forms (multiple orders can exist in a single cart)
    /// </summary>
    public List<OrderForm> Forms { get; set; } = [];

    /// <summary>
    /// Notes associated with the cart (not order)
    /// </summary>
    public List<Note> Notes { get; set; } = [];

    /// <summary>
    /// Sets the four identifying values. Because Market is declared required and this constructor
    /// has no SetsRequiredMembers attribute, the compiler still demands Market in an object
    /// initializer at every call site, and that initializer value replaces the one assigned here.
    /// CustomerId, LastUpdated and all totals except TotalPrice are left at their defaults.
    /// </summary>
    public Cart(int id, string name, string market, Currency currency)
    {
        // These assignments are allowed despite init-only setters because a constructor may set
        // init properties. After construction they can only change through an object initializer
        // or a with-expression copy.
        Id = id;
        Name = name;
        Market = market;
        Currency = currency;
        // Zeroing TotalPrice matches the decimal default, so a new cart reports every total as 0
        // until a caller sets them.
        TotalPrice = decimal.Zero;
    }
}
