/*
 * Changes a commerce cart and returns it bound to a response model. Each line operation edits the
 * cart, then runs ValidateCart, reapplies promotions, saves through the order repository and binds
 * the saved cart. The three validation passes can adjust or remove lines, and every issue they
 * raise becomes a readable message in the response. AddCoupon works differently: it keeps a code
 * only if the promotion engine reports it as applied, and it saves only in that case. Validating
 * before ApplyDiscounts means promotions are worked out on the lines and prices that survived
 * validation.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.Core;
using Talrolor.CommerceApi.Features.Cart.Models;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Markets;

using IContentLoader = EPiServer.IContentLoader;

namespace Talrolor.CommerceApi.Features.Cart.Services
{
    public class CartService : ICartService
    {
        private readonly IOrderRepository _orderRepository;
        private readonly IOrderGroupFactory _orderGroupFactory;
        private readonly IOrderSearchService _orderSearchService;
        private readonly ICurrentMarket _currentMarket;
        private readonly IContentLoader _contentLoader;
        private readonly ILineItemValidator _lineItemValidator;
        private readonly IPlacedPriceProcessor _placedPriceProcessor;
        private readonly IInventoryProcessor _inventoryProcessor;
        private readonly IPromotionEngine _promotionEngine;
        private readonly IMarketService _marketService;
        private readonly ICartModelBinderService _cartModelBinderService;

        /// <summary>
        /// Taken from CustomerContext.Current when the service is built rather than injected;
        /// ValidateCart uses it to load the cart owner's contact for price updates.
        /// </summary>
        private readonly CustomerContext _customerContext;
        private readonly ReferenceConverter _referenceConverter;

        public CartService(
            IOrderRepository orderRepository,
            IOrderGroupFactory orderGroupFactory,
            IOrderSearchService orderSearchService,
            ICurrentMarket currentMarket,
            IContentLoader contentLoader,
            ILineItemValidator lineItemValidator,
            IPlacedPriceProcessor placedPriceProcessor,
            IInventoryProcessor inventoryProcessor,
            IPromotionEngine promotionEngine,
            IMarketService marketService,
            ICartModelBinderService cartModelBinderService,
            ReferenceConverter referenceConverter)
        {
            _orderRepository = orderRepository;
            _orderGroupFactory = orderGroupFactory;
            _orderSearchService = orderSearchService;
            _currentMarket = currentMarket;
            _contentLoader = contentLoader;
            _lineItemValidator = lineItemValidator;
            _placedPriceProcessor = placedPriceProcessor;
            _inventoryProcessor = inventoryProcessor;
            _promotionEngine = promotionEngine;
            _marketService = marketService;
            _cartModelBinderService = cartModelBinderService;
            _customerContext = CustomerContext.Current;
            _referenceConverter = referenceConverter;
        }

        /// <summary>
        /// New quantities are added onto existing lines with the same code. For example, a line
        /// holding 2 and a request Qty of 3 ends at 5. Unknown codes become new lines, and codes
        /// with no catalog entry are skipped without an error entry.
        /// </summary>
        public CartResponse AddLines(ICart cart, IEnumerable<CartLine> lines)
        {
            foreach (var line in lines)
            {
                // Matches on exact, case-sensitive Code across every form and shipment. A SKU
                // repeated in one request finds the line added by the earlier pass, so the
                // quantities merge into one line.
                var orderLine = cart.GetAllLineItems().FirstOrDefault(x => x.Code == line.Sku);
                if (orderLine is not null)
                {
                    // If no shipment holds the line, its quantity is left unchanged and no error
                    // is reported.
                    var shipment = GetShipment(cart, orderLine);
                    if (shipment != null)
                    {
                        cart.UpdateLineItemQuantity(shipment, orderLine, orderLine.Quantity + line.Qty);
                    }
                }
                else 
                {
                    // If the code does not resolve to content that loads as an EntryContentBase,
                    // contentBase stays null and the SKU is dropped silently.
                    var contentLink = _referenceConverter.GetContentLink(line.Sku);
                    _contentLoader.TryGet(contentLink, out EntryContentBase contentBase);

                    if (contentBase != null)
                    {
                        var lineItem = cart.CreateLineItem(line.Sku, _orderGroupFactory);
                        // Qty is used as sent; min, max and stock limits are applied afterwards by
                        // ValidateCart, which may adjust or remove the line.
                        lineItem.Quantity = line.Qty;
                        lineItem.DisplayName = contentBase.DisplayName;

                        cart.AddLineItem(lineItem);
                    }
                }
            }

            // Runs before discounts so that promotions see only the lines and placed prices that
            // passed validation.
            var validationIssues = ValidateCart(cart);

            cart.ApplyDiscounts(_promotionEngine, new PromotionEngineSettings());
            _orderRepository.Save(cart);

            var cartModel = _cartModelBinderService.BindCart(cart);

            // One CartError per affected line, with one message per issue. HasErrors is true even
            // for issues that only adjusted a quantity, and the adjusted cart is still saved.
            var response = new CartResponse(cartModel)
            {
                HasErrors = validationIssues.Any(),
                Errors = validationIssues.Select(x => new CartError
                {
                    Sku = x.Key.Code,
                    Message = x.Value.Select(y => GetValidationMessage(y)).ToList()
                }).ToList()
            };

            return response;
        }

        /// <summary>
        /// Sets absolute quantities rather than adding to them: a line at 5 with Qty 2 ends at 2.
        /// Codes not already in the cart are ignored, so this never creates lines.
        /// </summary>
        public CartResponse UpdateLines(ICart cart, IEnumerable<CartLine> lines)
        {
            foreach (var line in lines)
            {
                // A null Sku is turned into an empty string so that FindLine never receives null.
                var lineItem = cart.FindLine(line.Sku ?? string.Empty);
                if (lineItem is not null)
                {
                    var shipment = GetShipment(cart, lineItem);
                    if (shipment != null)
                    {
                        cart.UpdateLineItemQuantity(shipment, lineItem, line.Qty);
                    }
                }
            }

            var validationIssues = ValidateCart(cart);

            cart.ApplyDiscounts(_promotionEngine, new PromotionEngineSettings());
            _orderRepository.Save(cart);

            var cartModel = _cartModelBinderService.BindCart(cart);

            var response = new CartResponse(cartModel)
            {
                HasErrors = validationIssues.Any(),
                Errors = validationIssues.Select(x => new CartError
                {
                    Sku = x.Key.Code,
                    Message = x.Value.Select(y => GetValidationMessage(y)).ToList()
                }).ToList()
            };

            return response;
        }

        /// <summary>
        /// After the removal, the cart goes through the same validate, discount and save path, so
        /// promotions that depended on the removed line are worked out again.
        /// </summary>
        public CartResponse DeleteLine(ICart cart, string sku)
        {
            cart.RemoveLine(sku);

            var validationIssues = ValidateCart(cart);

            cart.ApplyDiscounts(_promotionEngine, new PromotionEngineSettings());
            _orderRepository.Save(cart);

            var cartModel = _cartModelBinderService.BindCart(cart);

            var response = new CartResponse(cartModel)
            {
                HasErrors = validationIssues.Any(),
                Errors = validationIssues.Select(x => new CartError
                {
                    Sku = x.Key.Code,
                    Message = x.Value.Select(y => GetValidationMessage(y)).ToList()
                }).ToList()
            };

            return response;
        }

        /// <summary>
        /// Only the first order form is used. Each of the three rejection paths returns the bound
        /// cart without saving it.
        /// </summary>
        public CartResponse AddCoupon(ICart cart, string couponCode)
        {
            var form = cart.Forms.FirstOrDefault();
            if (form is null)
            {
                return new CartResponse(_cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors = [new CartError { Message = ["The cart does not have an order form."] }],
                };
            }

            // Duplicate check ignores case, so "SAVE10" is rejected when "save10" is already on
            // the form.
            if (form.CouponCodes.Contains(couponCode, StringComparer.OrdinalIgnoreCase))
            {
                return new CartResponse(_cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors = [new CartError { Message = ["The coupon has already been added."] }]
                };
            }

            // The code is added before discounts run because the promotion engine only evaluates
            // coupons that are on the form.
            form.CouponCodes.Add(couponCode);

            var discounts = cart.ApplyDiscounts(_promotionEngine, new PromotionEngineSettings());
            // A coupon counts as valid only if at least one reward result names it as
            // AppliedCoupon, compared without regard to case. A null result from ApplyDiscounts is
            // treated as no match.
            var hasCoupon = discounts?.Where(r => r.AppliedCoupon != null).Select(r => r.AppliedCoupon)
                            .Any(c => c.Equals(couponCode, StringComparison.OrdinalIgnoreCase)) ?? false;

            if (!hasCoupon)
            {
                // Takes the code back off the form so that the rejected coupon is not kept on the
                // cart.
                form.CouponCodes.Remove(couponCode);
                return new CartResponse(_cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors = [new CartError { Message = ["The coupon code isn't valid"] }]
                };
            }

            // Saving happens only on this success path, after discounts have been applied with the
            // new coupon.
            _orderRepository.Save(cart);

            return new CartResponse(_cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        /// <summary>
        /// Removes the code with the collection's own equality, so the case must match the stored
        /// code. The cart is recalculated and saved whether or not anything was removed, and no
        /// error is ever reported.
        /// </summary>
        public CartResponse RemoveCoupon(ICart cart, string couponCode)
        {
            cart.GetFirstForm().CouponCodes.Remove(couponCode);
            cart.ApplyDiscounts(_promotionEngine, new PromotionEngineSettings());
            _orderRepository.Save(cart);

            return new CartResponse(_cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        /// <summary>
        /// Finds the first shipment, across all forms, that holds a line with the same Code.
        /// Returns null when none does, and callers then skip the quantity update.
        /// </summary>
        private static IShipment GetShipment(ICart cart, ILineItem lineItem)
        {
            foreach (var form in cart.Forms)
            {
                foreach (var shipment in form.Shipments)
                {
                    var shipmentLine = shipment.LineItems.FirstOrDefault(x => x.Code == lineItem.Code);
                    if (shipmentLine is not null)
                    {
                        return shipment;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Three passes run in order: line item validation, placed price update for the cart
        /// owner's contact, then inventory. Each pass may remove lines, so later passes see only
        /// the lines that remain. Issues from every pass are collected per line item through
        /// AddValidationIssues and returned to the caller, which builds the error list from them.
        /// </summary>
        private Dictionary<ILineItem, List<ValidationIssue>> ValidateCart(ICart cart)
        {
            var validationIssues = new Dictionary<ILineItem, List<ValidationIssue>>();

            cart.ValidateOrRemoveLineItems((item, issue) => validationIssues.AddValidationIssues(item, issue), _lineItemValidator);
            cart.UpdatePlacedPriceOrRemoveLineItems(_customerContext.GetContactById(cart.CustomerId), (item, issue) => validationIssues.AddValidationIssues(item, issue), _placedPriceProcessor);
            cart.UpdateInventoryOrRemoveLineItems((item, issue) => validationIssues.AddValidationIssues(item, issue), _inventoryProcessor);

            return validationIssues;
        }

        /// <summary>
        /// Turns each ValidationIssue value into a user-facing sentence. Values not listed here,
        /// such as one added to the enum later, fall back to "Unknown issue".
        /// </summary>
        private static string GetValidationMessage(ValidationIssue issue)
        {
            switch (issue)
            {
                case ValidationIssue.AdjustedQuantityByAvailableQuantity:
                    return "The quantity has been adjusted to the available quantity.";
                case ValidationIssue.AdjustedQuantityByMaxQuantity:
                    return "The quantity has been adjusted to the maximum quantity.";
                case ValidationIssue.AdjustedQuantityByMinQuantity:
                    return "The quantity has been adjusted to the minimum quantity.";
                case ValidationIssue.AdjustedQuantityByBackorderQuantity:
                    return "The quantity has been adjusted to the backorder quantity.";
                case ValidationIssue.AdjustedQuantityByPreorderQuantity:
                    return "The quantity has been adjusted to the preorder quantity.";
                case ValidationIssue.CannotProcessDueToMissingOrderStatus:
                    return "Cannot process the line item due to missing order status.";
                case ValidationIssue.PlacedPricedChanged:
                    return "The placed price has been changed.";
                case ValidationIssue.RejectedInventoryRequestDueToInsufficientQuantity:
                    return "The inventory request has been rejected due to insufficient quantity.";
                case ValidationIssue.RemovedDueToCodeMissing:
                    return "The line item has been removed due to missing code.";
                case ValidationIssue.RemovedDueToInactiveWarehouse:
                    return "The line item has been removed due to inactive warehouse.";
                case ValidationIssue.RemovedDueToInsufficientQuantityInInventory:
                    return "The line item has been removed due to insufficient quantity in inventory.";
                case ValidationIssue.RemovedDueToInvalidMaxQuantitySetting:
                    return "The line item has been removed due to invalid max quantity setting.";
                case ValidationIssue.RemovedDueToInvalidPrice:
                    return "The line item has been removed due to invalid price.";
                case ValidationIssue.RemovedDueToMissingInventoryInformation:
                    return "The line item has been removed due to missing inventory information.";
                case ValidationIssue.RemovedDueToNotAvailableInMarket:
                    return "The line item has been removed due to not available in market.";
                case ValidationIssue.RemovedDueToUnavailableCatalog:
                    return "The line item has been removed due to unavailable catalog.";
                case ValidationIssue.RemovedDueToUnavailableItem:
                    return "The line item has been removed due to unavailable item.";
                case ValidationIssue.RemovedGiftDueToInsufficientQuantityInInventory:
                    return "The gift line item has been removed due to insufficient quantity in inventory.";
                default:
                    return "Unknown issue";
            }
        }
    }
}
