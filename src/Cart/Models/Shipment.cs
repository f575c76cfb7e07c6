/*
 * A cart shipment: its shipping method, address, tracking number, totals and the cart lines it
 * carries. The constructor sets the strings to empty, the address to a new CommerceAddress and
 * Lines to an empty list, so none of them starts null.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.CommerceApi.Features.Cart.Models;

public record Shipment
{
    public int Id { get; set; }
    public string ShipmentTrackingNumber { get; set; }
    public Guid? ShippingMethodId { get; set; }
    public string ShippingMethodName { get; set; }
    public CommerceAddress ShippingAddress { get; set; }
    public decimal ShippingTotal { get; set; }
    public decimal ShippingDiscountPrice { get; set; }

    public List<CartLine> Lines { get; set; }

    public Shipment()
    {
        ShipmentTrackingNumber = string.Empty;
        ShippingMethodName = string.Empty;
        ShippingAddress = new CommerceAddress();
        Lines = new List<CartLine>();
    }
}
