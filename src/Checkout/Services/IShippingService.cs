/*
 * Returns shipping methods for a cart, based on the shipping request and the caller's
 * CustomerContext.
 */
using System.Collections.Generic;
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Infrastructure.Services;
using Talrolor.CommerceApi.Features.Authentication;
using Mediachase.Commerce;
using Talrolor.CommerceApi.Features.Checkout.Models;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public interface IShippingService
{
    List<ShippingMethod> GetShippingMethods(ShippingMethodsRequest shippingRequest,
        CustomerContext customerContext, ICart cart);
}
