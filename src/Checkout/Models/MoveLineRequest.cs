/*
 * Request body naming the shipment a line item moves to.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models;

public record MoveLineRequest
{
    [Required]
    public int ShipmentId { get; init; }
}
