/*
 * Wraps a cart with an error flag and a list of per-SKU errors. HasErrors is stored separately and
 * is not derived from the Errors list, so callers must keep the two in step.
 */
namespace Talrolor.CommerceApi.Features.Cart.Models;

/// <summary>
/// Represents the response from a cart request, containing the cart and any errors that occurred during the operation.
/// </summary>
public record CartResponse
{
    /// <summary>
    /// Takes the cart to return. HasErrors starts false and Errors starts empty, so a response
    /// reports no errors until a caller adds them.
    /// </summary>
    public CartResponse(Cart cart)
    {
        Cart = cart;
    }

    /// <summary>
    /// The cart object
    /// Will also be the return type of all mutating cart operations
    /// </summary>
    public Cart Cart { get; set; }

    /// <summary>
    /// Flag to indicate if there are any errors associated with the cart operation
    /// </summary>
    public bool HasErrors { get; set; }

    /// <summary>
    /// Notifications that describe the errors associated with the cart operation
    /// </summary>
    public List<CartError> Errors { get; set; } = [];
}
