/*
 * Request body wrapping one CommerceAddress, which callers must supply.
 */
namespace Talrolor.CommerceApi.Features.Cart.Models;

public record ShippingAddressRequest
{
    public required CommerceAddress Address { get; set; }
}
