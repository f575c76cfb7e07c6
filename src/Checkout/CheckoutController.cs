/*
 * Exposes checkout actions over HTTP for a shopper's cart. Every action needs a bearer token and a
 * customer context bound from the X-Customer-Context header. Each action first calls
 * GetAndValidateCart, which loads the cart by id and returns 404 if it is missing or 401 if it
 * belongs to another customer. It also makes the cart's market the current market. Only after that
 * check passes does an action hand the cart to the checkout, shipping or payment-method service
 * and return the service's result with status 200. The two payment actions also set the current
 * market from the cart and fix the thread culture to English before calling the service.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Cart;
using Talrolor.CommerceApi.Features.Cart.Filters;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Talrolor.CommerceApi.Features.Checkout.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace Talrolor.CommerceApi.Features.Checkout;

/// <summary>
/// ApiController makes a body that cannot be bound or validated produce an automatic 400 before the
/// action body runs, and the [controller] token gives every route below the prefix
/// commerceapi/checkout.
/// </summary>
[ApiController]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[EnableCors("TalrolorCommerceApiPolicy")]
public class CheckoutController(
    ICheckoutService checkoutService,
    IShippingService shippingService,
    IPaymentMethodService paymentMethodService,
    EPiServer.Commerce.Order.IOrderRepository orderRepository,
    Mediachase.Commerce.ICurrentMarket currentMarket) : ControllerBase
{
    /// <summary>
    /// The order repository is used only by the shared cart check, and the current market only by
    /// that check and the two payment actions.
    /// </summary>
    private readonly ICheckoutService _checkoutService = checkoutService;
    private readonly IShippingService _shippingService = shippingService;
    private readonly IPaymentMethodService _paymentMethodService = paymentMethodService;
    private readonly EPiServer.Commerce.Order.IOrderRepository _orderRepository = orderRepository;
    private readonly Mediachase.Commerce.ICurrentMarket _currentMarket = currentMarket;

    [HttpPost]
    [Route("shippingmethods")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<ShippingMethodsResponse> ShippingMethods(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromBody] ShippingMethodsRequest shippingRequest)
    {
        // This endpoint has no cart segment in its path, so the cart id is read from the request
        // body instead; any non-null status from the check ends the action before the service is
        // called.
        var (statusCode, cart) = GetAndValidateCart(shippingRequest.CartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The service receives the original request, the header context and the cart that has
        // already passed the ownership check.
        var shippingMethods = _shippingService.GetShippingMethods(shippingRequest, customerContext, cart);

        return Ok(new ShippingMethodsResponse
        {
            ShippingMethods = shippingMethods
        });
    }

    [HttpPost]
    [Route("paymentmethods")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public ActionResult<PaymentsMethodsResponse> PaymentMethods(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromBody] PaymentMethodsRequest paymentRequest)
    {
        // As with shipping methods, the cart id comes from the body, and a failed check returns
        // its 404 or 401 unchanged.
        var (statusCode, cart) = GetAndValidateCart(paymentRequest.CartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }
        
        var paymentMethods = _paymentMethodService.GetPaymentMethods(paymentRequest, customerContext, cart);

        return Ok(new PaymentsMethodsResponse
        {
            PaymentMethods = paymentMethods
        });
    }

    [HttpPost]
    [Route("{cartId}/shipping")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult AddShipment(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The action takes no body, so the new shipment is built from the cart alone and the
        // service's response is returned as it is.
        var checkoutResponse = _checkoutService.AddShipment(cart);

        return Ok(checkoutResponse);
    }

    [HttpPatch]
    [Route("{cartId}/lines/{sku}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult MoveLine(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromRoute] string sku,
        [FromBody] MoveLineRequest moveLineRequest)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The line to move is picked by the SKU in the route and the target shipment by the id in
        // the body, so both must refer to this same cart.
        var updatedCart = _checkoutService.MoveLineToShipment(cart, sku, moveLineRequest.ShipmentId);

        return Ok(updatedCart);
    }

    [HttpDelete]
    [Route("{cartId}/shipping/{shipmentId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult DeleteShipment(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromRoute] int shipmentId)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The shipment to remove comes only from the route; the service's response, not the cart,
        // is returned.
        var checkoutResponse = _checkoutService.DeleteShipment(cart, shipmentId);

        return Ok(checkoutResponse);
    }

    /// <summary>
    /// Two routes share this action: when the shipment segment is left out, shipmentId binds as
    /// null and that null is handed to SetShippingAddress unchanged.
    /// </summary>
    [HttpPut]
    [Route("{cartId}/shipping/{shipmentId}/address")]
    [Route("{cartId}/shipping/address")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult SetShippingAddress(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromRoute] int? shipmentId,
        [FromBody] ShippingAddressRequest commerceAddressRequest)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // Only the Address member of the request body is passed on to the service.
        var checkoutResponse = _checkoutService.SetShippingAddress(cart, commerceAddressRequest.Address, shipmentId);

        return Ok(checkoutResponse);
    }

    /// <summary>
    /// Both the optional segment in the first route and the second route allow calls without a
    /// shipment id, in which case shipmentId is null.
    /// </summary>
    [HttpPut]
    [Route("{cartId}/shipping/{shipmentId?}/method")]
    [Route("{cartId}/shipping/method")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult SetShipping(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromRoute] int? shipmentId,
        [FromBody] ShippingMethodRequest request)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The method id comes from the body, and the possibly null shipmentId from the route.
        var checkoutResponse = _checkoutService.SetShippingMethod(cart, request.MethodId, shipmentId);

        return Ok(checkoutResponse);
    }

    [HttpPost]
    [Route("{cartId}/payment")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult AddPayment(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromBody] AddPaymentRequest paymentRequest)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The current market is set from the cart's market id again here, right before the payment
        // call.
        this._currentMarket.SetCurrentMarket(cart.MarketId.Value);
        // Replacing CurrentCulture on the running thread makes any culture-sensitive number and
        // date formatting or parsing later in this request follow English conventions, and the
        // setting is not put back after the call.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en");

        var checkoutResponse = this._checkoutService.AddPayment(cart, paymentRequest);

        return Ok(checkoutResponse);
    }

    [HttpPut]
    [Route("{cartId}/payment/{paymentId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult UpdatePayment(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromRoute] int paymentId,
        [FromBody] UpdatePaymentRequest paymentRequest)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        this._currentMarket.SetCurrentMarket(cart.MarketId.Value);
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en");

        // Only the cart's first order form is searched. If no payment there has the route's id,
        // the action returns 404 with a message and the service is not called.
        var payment = cart.GetFirstForm().Payments.FirstOrDefault(x => x.PaymentId == paymentId);
        if (payment == null)
        {
            return NotFound("Payment not found");
        }

        // The service receives both the payment object found in the cart and the request
        // describing the changes.
        var checkoutResponse = this._checkoutService.UpdatePayment(cart, payment, paymentRequest);

        return Ok(checkoutResponse);
    }

    [HttpPost]
    [Route("{cartId}/note")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult AddNote(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId,
        [FromBody] AddNoteRequest noteRequest)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // Title and message are passed as separate values taken straight from the body.
        var checkoutResponse = this._checkoutService.AddNote(cart, noteRequest.Title, noteRequest.Message);

        return Ok(checkoutResponse);
    }

    [HttpPost]
    [Route("{cartId}/converttopo")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult ConvertToPurchaseOrder(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromRoute] int cartId)
    {
        var (statusCode, cart) = GetAndValidateCart(cartId, customerContext);
        if (statusCode != null)
        {
            return statusCode;
        }

        // The order object returned by the conversion is written directly as the 200 response
        // body.
        var order = this._checkoutService.ConvertToPurchaseOrder(cart);

        return Ok(order);
    }

    /// <summary>
    /// Returns either an error result with a null cart or a null status with the loaded cart, so
    /// callers need to test only the first element. Example: cart 42 owned by customer A, requested
    /// with customer B's context, yields (401, null). A request for cart 99 that does not exist
    /// yields (404, null).
    /// </summary>
    private (StatusCodeResult?, EPiServer.Commerce.Order.ICart? cart) GetAndValidateCart(
        int cartId,
        CustomerContext customerContext)
    {
        // A null result, or an order whose OrderGroupId differs from the requested id, is treated
        // as not found.
        var cart = this._orderRepository.Load<EPiServer.Commerce.Order.ICart>(cartId);
        if (cart == null || cart.OrderLink.OrderGroupId != cartId)
        {
            return (NotFound(), null);
        }

        // Ownership is checked by comparing the cart's CustomerId with the id carried in the
        // header context. A mismatch yields 401 instead of 404, so a cart that exists but belongs
        // to someone else is reported differently from a missing one.
        if (cart.CustomerId != customerContext.CustomerId)
        {
            return (Unauthorized(), null);
        }

        // Because this runs for every cart that passes both checks, each action that gets past
        // validation works with the cart's market as the current market.
        this._currentMarket.SetCurrentMarket(cart.MarketId);

        return (null, cart);
    }
}
