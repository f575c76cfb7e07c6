/*
 * Adds cart binding to the shared order-group model binder contract.
 */
using EPiServer.Commerce.Order;

namespace Talrolor.CommerceApi.Features.Cart.Services
{
    public interface ICartModelBinderService : IOrderGroupModelBinderService
    {
        Models.Cart BindCart(IOrderGroup cart);
    }
}
