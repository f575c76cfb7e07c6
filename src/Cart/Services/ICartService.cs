/*
 * Cart-editing contract: every operation takes the cart to change plus what to apply, and returns
 * a CartResponse, so all edits report back in one shape.
 */
using System.Collections.Generic;
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Products.Services;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Infrastructure.Services;
using Microsoft.Extensions.Options;

namespace Talrolor.CommerceApi.Features.Cart.Services
{
    public interface ICartService
    {
        CartResponse AddLines(ICart cart, IEnumerable<CartLine> lines);
        CartResponse UpdateLines(ICart cart, IEnumerable<CartLine> lines);
        /// <summary>
        /// Removal takes only a SKU, unlike adds and updates, which take whole CartLine models.
        /// </summary>
        CartResponse DeleteLine(ICart cart, string sku);
        CartResponse AddCoupon(ICart cart, string couponCode);
        CartResponse RemoveCoupon(ICart cart, string couponCode);
    }
}
