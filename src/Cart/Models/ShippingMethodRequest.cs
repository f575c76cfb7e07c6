/*
 * Request body naming a shipping method by GUID, with an optional shipment id.
 */
using System;

namespace Talrolor.CommerceApi.Features.Cart.Models;

public record ShippingMethodRequest
{
    public int? ShipmentId { get; set; }
    public Guid MethodId { get; set; }
}
