/*
 * Exposes HTTP endpoints under commerceapi/cart that let a bearer-authenticated caller read,
 * create and delete carts, edit their lines and coupons, and move carts from an anonymous id to
 * their own customer id. Every action runs ValidateCustomerContextActionFilter and takes the
 * customer from the X-Customer-Context header. Actions on one cart first call GetAndValidateCart,
 * which loads the cart, checks that the caller owns it and switches the shared ICurrentMarket to
 * the cart's market. Only then do they pass the cart to ICartService and return its response
 * unchanged. Listing and creating map commerce carts to API models through
 * ICartModelBinderService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Authentication.Models;
using Talrolor.CommerceApi.Features.Cart.Filters;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Cart.Services;
using Talrolor.CommerceApi.Features.Products.Models;
using Talrolor.CommerceApi.Features.Products.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Commerce.Order.Internal.DataAccess;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;
using Microsoft.AspNetCore.Mvc;

namespace Talrolor.CommerceApi.Features.Cart;

/// <summary>
/// API controller for managing shopping cart operations in the Talrolor Commerce API.
/// </summary>
/// <remarks>
/// This controller provides endpoints for retrieving, creating, and deleting shopping carts.
/// It requires authentication with customer context and CORS enabled for the Talrolor Commerce API policy.
/// </remarks>
[ApiController]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[EnableCors("TalrolorCommerceApiPolicy")]
public class CartController : ControllerBase
{
    private readonly EPiServer.Commerce.Order.IOrderRepository _orderRepository;
    private readonly EPiServer.Commerce.Order.IOrderSearchService _orderSearchService;
    /// <summary>
    /// Shared market state: CreateCart and GetAndValidateCart set it before any later step that
    /// reads the current market, so the order of calls inside each action matters.
    /// </summary>
    private readonly Mediachase.Commerce.ICurrentMarket _currentMarket;
    /// <summary>
    /// Carries out the line and coupon edits and builds the response bodies those actions return.
    /// </summary>
    private readonly Services.ICartService _cartService;
    private readonly Services.ICartModelBinderService _cartModelBinderService;
    private readonly EPiServer.Commerce.Order.Internal.CartMigrator _cartMigrator;

    /// <summary>
    /// Initializes a new instance of the <see cref="CartController"/> class.
    /// </summary>
    /// <param name="orderRepository">The repository service for managing carts and orders.</param>
    /// <param name="orderSearchService">The search service for finding carts.</param>
    /// <param name="currentMarket">The service for accessing current market information.</param>
    /// <param name="cartService">The cart service for managing cart operations.</param>
    /// <param name="cartModelBinderService">The service for binding cart models.</param>
    public CartController(
        EPiServer.Commerce.Order.IOrderRepository orderRepository,
        EPiServer.Commerce.Order.IOrderSearchService orderSearchService,
        Mediachase.Commerce.ICurrentMarket currentMarket,
        Services.ICartService cartService,
        Services.ICartModelBinderService cartModelBinderService,
        EPiServer.Commerce.Order.Internal.CartMigrator cartMigrator)
    {
        _orderRepository = orderRepository;
        _orderSearchService = orderSearchService;
        _currentMarket = currentMarket;
        _cartService = cartService;
        _cartModelBinderService = cartModelBinderService;
        _cartMigrator = cartMigrator;
    }

    /// <summary>
    /// Retrieves shopping carts for the authenticated customer.
    /// </summary>
    /// <remarks>
    /// This endpoint returns all shopping carts associated with the authenticated customer context.
    /// If a specific cartId is provided, it returns only that cart if found.
    /// If no cartId is provided, it returns all carts for the customer.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <returns>A list of shopping carts belonging to the authenticated customer.</returns>
    /// <response code="200">Returns the list of carts for the customer</response>
    /// <response code="401">Unauthorized - customer context is invalid or authentication failed</response>
    /// <response code="403">Forbidden - insufficient permissions to access cart data</response>
    /// <response code="500">Internal server error occurred while processing the request</response>
    [HttpGet]
    [Route("{cartId?}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<IEnumerable<Models.Cart>> Carts([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int? cartId)
    {
        // Searches every stored cart for the customer id from the header; ReturnTotalCount is off
        // because only the list of carts is used, not a total count.
        var orderSearchResults = _orderSearchService.FindCarts(new CartFilter()
        {
            CustomerId = customerContext.CustomerId,
            ReturnTotalCount = false
        });
        var carts = new List<Models.Cart>();

        // A null search result or a null Orders collection counts as no carts, so the loop simply
        // runs zero times.
        foreach (var cart in orderSearchResults?.Orders ?? Array.Empty<EPiServer.Commerce.Order.ICart>())
        {
            carts.Add(_cartModelBinderService.BindCart(cart));
        }
        // With an id, the 404 is returned when none of the customer's carts has that id.
        if (cartId.HasValue && !carts.Any(c => c.Id == cartId.Value))
        {
            return NotFound();
        }

        // With an id the body is still a sequence, holding the carts whose Id matches; for
        // example, carts 7 and 9 with cartId 9 give a one-element list holding cart 9. Without an
        // id every bound cart is returned.
        return cartId.HasValue ? Ok(carts.Where(c => c.Id == cartId.Value)) : Ok(carts);
    }

    /// <summary>
    /// Creates a new shopping cart for the authenticated customer.
    /// </summary>
    /// <remarks>
    /// This endpoint creates a new shopping cart for the authenticated customer.
    /// The cart is associated with the customer's current market.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <returns>The newly created shopping cart.</returns>
    /// <response code="201">Cart created successfully</response>
    /// <response code="401">Unauthorized - customer context is invalid or authentication failed</response>
    /// <response code="403">Forbidden - insufficient permissions to create cart</response>
    /// <response code="400">Bad request - invalid request data</response>
    /// <response code="500">Internal server error occurred while creating the cart</response>
    [HttpPost]
    [ProducesResponseType(201, Type = typeof(Models.Cart))]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<Models.Cart> CreateCart([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromBody] CartRequest cartRequest)
    {
        // The market is switched to the requested one first, because LoadOrCreateCart receives
        // _currentMarket and uses it for a newly created cart.
        _currentMarket.SetCurrentMarket(cartRequest.Market);
        // Returns the customer's existing cart with this name when there is one and creates one
        // otherwise, so two posts with the same name give the same cart, both answered with 201.
        var oCart = _orderRepository.LoadOrCreateCart<EPiServer.Commerce.Order.ICart>(customerContext.CustomerId, cartRequest.Name, _currentMarket);
        // The cart is persisted before binding, so the model and the Location id refer to a stored
        // cart that later calls can load.
        _orderRepository.Save(oCart);
        var cart = _cartModelBinderService.BindCart(oCart);
        // The 400 branch is taken only if the binder returns null; otherwise the reply is 201 with
        // a relative Location pointing at the GET route for this cart.
        return cart != null ? Created(new Uri($"/commerceapi/cart/{cart.Id}", UriKind.Relative), cart) : BadRequest("Failed to create cart");
    }

    /// <summary>
    /// Deletes a shopping cart for the authenticated customer.
    /// </summary>
    /// <remarks>
    /// This endpoint deletes a shopping cart for the authenticated customer.
    /// The cart is identified by its ID.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to delete.</param>
    /// <returns>No content if the cart is deleted successfully.</returns>
    [HttpDelete]
    [Route("{cartId}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<Models.Cart> DeleteCart([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId)
    {
        bool isDeleted = false;
        // An unknown id returns 404 and a cart owned by another customer returns 401, in both
        // cases before anything is deleted.
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }
        if (cart != null)
        {
            // Deletes through the loaded cart's OrderLink reference rather than the raw route id.
            _orderRepository.Delete(cart.OrderLink);
            isDeleted = true;
        }

        if (!isDeleted)
        {
            return NotFound();
        }

        return NoContent();
    }

    /// <summary>
    /// Adds lines to a shopping cart.
    /// </summary>
    /// <remarks>
    /// This endpoint adds lines to a shopping cart.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to add lines to.</param>
    /// <param name="lines">The lines to add to the cart.</param>
    /// <returns>The cart response after the lines are added.</returns>
    [HttpPost]
    [Route("{cartId}/lines")]
    [ProducesResponseType(201, Type = typeof(CartResponse))]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult AddLines([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId, [FromBody] IEnumerable<CartLine> lines)
    {
        // Lines are added only after ownership is confirmed and the market has been switched to
        // the cart's own market.
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }

        // The null-forgiving operator depends on GetAndValidateCart always returning a cart when
        // it returns no error result.
        var response = _cartService.AddLines(cart!, lines);
        // Replies 201 with the cart's own URL as Location, because lines have no address of their
        // own, and the service response as the body.
        return Created(new Uri($"/commerceapi/cart/{cartId}", UriKind.Relative), response);
    }


    /// <summary>
    /// Updates lines in a shopping cart.
    /// </summary>
    /// <remarks>
    /// This endpoint updates lines in a shopping cart.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to update lines in.</param>
    /// <param name="lines">The lines to update in the cart.</param>
    /// <returns>The cart response after the lines are updated.</returns>
    [HttpPut]
    [Route("{cartId}/lines")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult UpdateLines([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId, [FromBody] IEnumerable<CartLine> lines)
    {
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }

        // The service receives the full set of lines from the request; unlike AddLines, the reply
        // is 200 with the service response.
        var response = _cartService.UpdateLines(cart!, lines);
        return Ok(response);
    }

    /// <summary>
    /// Deletes a line from a shopping cart.
    /// </summary>
    /// <remarks>
    /// This endpoint deletes a line from a shopping cart.
    /// </remarks>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to delete the line from.</param>
    /// <param name="sku">The SKU of the line to delete.</param>
    /// <returns>The cart response after the line is deleted.</returns>
    [HttpDelete]
    [Route("{cartId}/lines/{sku}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult DeleteLine([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId, [FromRoute] string sku)
    {
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }

        // The sku is taken from the route segment and passed to the service unchanged.
        var response = _cartService.DeleteLine(cart!, sku);
        return Ok(response);
    }

    /// <summary>
    /// Migrates a cart to a new customer
    /// </summary>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="anonymousAuthenticationRequest">The request containing the anonymous ID to migrate from.</param>
    /// <returns>No content if the cart is migrated successfully.</returns>
    [HttpPost]
    [Route("migrate")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult MigrateCart([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, AnonymousAuthenticationRequest anonymousAuthenticationRequest)
    {
        // The parameter is a complex type, so [ApiController] binds it from the body; a missing
        // AnonymousId returns 400 before any migration.
        if (anonymousAuthenticationRequest.AnonymousId == null)
        {
            return BadRequest("AnonymousId is required");
        }
        if (!Guid.TryParse(anonymousAuthenticationRequest.AnonymousId, out var anonymousId))
        {
            return BadRequest("AnonymousId is not a GUID");
        }
        // Moves the carts stored under the anonymous visitor id to the signed-in customer's id.
        // Unlike the other actions, no cart is loaded and no market is set here.
        _cartMigrator.MigrateCarts(anonymousId, customerContext.CustomerId);
        return NoContent();
    }

    /// <summary>
    /// Applies a coupon code to the shopping cart.
    /// </summary>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to apply coupon to.</param>
    /// <param name="couponRequest">The coupon code to apply.</param>
    /// <returns>The updated cart with coupon applied.</returns>
    [HttpPost]
    [Route("{cartId}/coupon")]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult AddCoupon([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId, [FromBody] CouponRequest couponRequest)
    {
        // Cart validation runs before the coupon check, so an unknown or foreign cart returns 404
        // or 401 even when the coupon code is empty.
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }

        if (string.IsNullOrEmpty(couponRequest.CouponCode))
        {
            return BadRequest("CouponCode is required");
        }

        var response = _cartService.AddCoupon(cart!, couponRequest.CouponCode);
        return Ok(response);
    }

    /// <summary>
    /// Removes a coupon code from the shopping cart.
    /// </summary>
    /// <param name="customerContext">The customer context from the X-Customer-Context header.</param>
    /// <param name="cartId">The ID of the cart to remove coupon from.</param>
    /// <param name="couponCode">The coupon code to remove.</param>
    /// <returns>The updated cart with coupon removed.</returns>
    [HttpDelete]
    [Route("{cartId}/coupon/{couponCode}")]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult RemoveCoupon([FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext, [FromRoute] int cartId, [FromRoute] string couponCode)
    {
        var (validationResult, cart) = GetAndValidateCart(cartId, customerContext);
        if (validationResult != null)
        {
            return validationResult;
        }

        // Follows the same order as AddCoupon: ownership first, then the coupon code, so an empty
        // code is reported only for the caller's own cart.
        if (string.IsNullOrEmpty(couponCode))
        {
            return BadRequest("CouponCode is required");
        }

        var response = _cartService.RemoveCoupon(cart!, couponCode);
        return Ok(response);
    }

    /// <summary>
    /// Shared guard for the single-cart actions. It returns either an error result with a null cart
    /// or a null result with the loaded cart, never both, and callers test the result first.
    /// </summary>
    private (StatusCodeResult? ValidationResult, EPiServer.Commerce.Order.ICart? Cart) GetAndValidateCart(int cartId, CustomerContext customerContext)
    {
        var cart = _orderRepository.Load<EPiServer.Commerce.Order.ICart>(cartId);
        // The loaded cart's OrderGroupId is compared with the requested id as well, so only a cart
        // stored under exactly that id passes.
        if (cart == null || cart.OrderLink.OrderGroupId != cartId)
        {
            return (NotFound(), null);
        }
        else if (cart.CustomerId != customerContext.CustomerId)
        {
            // A cart that belongs to another customer is answered with 401 rather than 404.
            return (Unauthorized(), null);
        }
        // Switching to the cart's market here makes every later step of the request run in that
        // market, whatever the current market was before.
        _currentMarket.SetCurrentMarket(cart.MarketId);
        return (null, cart);
    }
}
