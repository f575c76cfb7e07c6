namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Additional data of a cart, an order or a line; the commerce backend fills none.
/// </summary>
public record MetaData;
