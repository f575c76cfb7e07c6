/*
 * Holds a placed order: its identity, market, currency, price totals, and lists of forms, notes
 * and extra data. The constructor sets id, name, market and currency, but OrderNumber is also
 * required, so callers must set it in an object initializer as well.
 */
using Talrolor.CommerceApi.Features.Cart.Models;
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models
{
    public record PurchaseOrder
    {
        [Required]
        public int Id { get; init; }

        [Required]
        public required string OrderNumber { get; set; }

        public DateTime? ExpirationDate { get; set; }

        [Required]
        public string Name { get; init; }

        public Guid CustomerId { get; set; }

        [Required]
        public string Market { get; set; }

        [Required]
        public Currency Currency { get; set; }

        public decimal TotalPrice { get; set; }
        public decimal SubTotalPrice { get; set; }
        public decimal OrderDiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal ShippingTotal { get; set; }
        public decimal ShippingDiscountTotal { get; set; }
        public decimal ShippingSubTotal { get; set; }
        public DateTime? LastUpdated { get; set; }
        /// <summary>
        /// These lists start empty rather than null, so callers can add items without a null check.
        /// </summary>
        public List<MetaData> MetaData { get; set; } = new List<MetaData>();
        public List<OrderForm> Forms { get; set; } = new List<OrderForm>();
        public List<Note> Notes { get; set; } = new List<Note>();

        /// <summary>
        /// Id and Name are init-only, so they can only be set here or in an object initializer.
        /// </summary>
        public PurchaseOrder(int id, string name, string market, Currency currency)
        {
            Id = id;
            Name = name;
            Market = market;
            Currency = currency;
            TotalPrice = decimal.Zero;
        }

    }
}
