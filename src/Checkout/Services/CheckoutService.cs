/*
 * Runs checkout steps against a commerce cart: setting shipping addresses and methods, adding and
 * deleting shipments, moving lines between shipments, recording payments and notes, and finally
 * turning the cart into a purchase order. The cart methods act on the cart's first order form and
 * call orderRepository.Save only after their checks pass. Every error path returns before Save,
 * with HasErrors set and a single message. Success and error replies are both built from
 * cartModelBinderService.BindCart, so callers always get the cart's current state.
 * ConvertToPurchaseOrder ends the flow by saving the order, reloading it and deleting the cart.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Cart.Services;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Managers;

namespace Talrolor.CommerceApi.Features.Checkout.Services
{
    /// <summary>
    /// The primary constructor parameters are captured and shared by all methods; the service keeps
    /// no other state between calls.
    /// </summary>
    public class CheckoutService(
            IOrderRepository orderRepository,
            IOrderGroupFactory orderGroupFactory,
            IPaymentMethodInstanceService paymentMethodInstanceService,
            ICartModelBinderService cartModelBinderService,
            IPurchaseOrderModelBinderService orderModelBinderService,
            IOrderGroupCalculator orderGroupCalculator,
            IPaymentProcessor paymentProcessor,
            IMarketService marketService) : ICheckoutService
    {
        public CartResponse SetShippingAddress(ICart cart, CommerceAddress commerceAddress, int? shipmentId = null)
        {
            var orderForm = cart.GetFirstForm();

            // A matching id wins; otherwise a null shipmentId falls back to the first shipment. An
            // id that matches nothing yields null. For example, with shipments 3 and 5, a call
            // with null picks 3, while a call with 7 ends in the error below.
            var shipment = orderForm.Shipments
                .FirstOrDefault(x => x.ShipmentId == shipmentId)
                ?? (shipmentId == null ? orderForm.Shipments.FirstOrDefault() : null);

            if (shipment == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The cart does not have a shipment."]
                        }
                    ]
                };
            }

            // There are three cases. With no address yet, a new order address named by a fresh
            // Guid is created and bound from the request. If the Ids match, the existing address
            // is updated. If the Ids differ, the call is refused, so a request cannot swap in an
            // address with another Id.
            if (shipment.ShippingAddress == null)
            {
                var orderAddress = cart.CreateOrderAddress(Guid.NewGuid().ToString());
                shipment.ShippingAddress = cartModelBinderService.BindOrderAddress(orderAddress, commerceAddress);

            }
            else if (shipment.ShippingAddress?.Id == commerceAddress.Id)
            {
                // The binder's return value is discarded here, so this update depends on the
                // binder writing into the existing address object.
                cartModelBinderService.BindOrderAddress(shipment.ShippingAddress, commerceAddress);
            }
            else
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new CartError
                        {
                            Message = ["The shipping addresses are different "]
                        }
                    ]
                };
            }
            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        public CartResponse SetShippingMethod(ICart cart, Guid shippingMethodId, int? shipmentId = null)
        {
            var orderForm = cart.GetFirstForm();

            // This uses the same lookup rule as SetShippingAddress: an exact id match, or the
            // first shipment when no id is given.
            var shipment = orderForm.Shipments
                .FirstOrDefault(x => x.ShipmentId == shipmentId)
                ?? (shipmentId == null ? orderForm.Shipments.FirstOrDefault() : null);

            if (shipment == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The cart does not have a shipment."]
                        }
                    ]
                };
            }

            // The id is checked against the shipping methods listed for the language name of the
            // cart market's default language. The check happens before the assignment, so a method
            // id that is not in that list is never stored on the shipment.
            if (ShippingManager.
                GetShippingMethods(marketService.GetMarket(cart.MarketId).DefaultLanguage.Name).ShippingMethod.
                FirstOrDefault(x => x.ShippingMethodId == shippingMethodId) == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The shipping method is not valid."]
                        }
                    ]
                };
            }


            shipment.ShippingMethodId = shippingMethodId;
            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        public CartResponse AddShipment(ICart cart)
        {
            var orderForm = cart.GetFirstForm();

            // The new shipment is created through the factory and starts empty; the caller fills
            // it through SetShippingAddress, SetShippingMethod and MoveLineToShipment.
            var shipment = cart.CreateShipment(orderGroupFactory);
            orderForm.Shipments.Add(shipment);
            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        public CartResponse DeleteShipment(ICart cart, int shipmentId)
        {
            var orderForm = cart.GetFirstForm();

            var shipmentToDelete = orderForm.Shipments
                .FirstOrDefault(x => x.ShipmentId == shipmentId);

            // Two separate failures are reported: no shipment with that id, and a shipment that
            // was found but that Remove would not take out.
            if (shipmentToDelete == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The shipment does not exist."]
                        }
                    ]
                };
            }

            if (!orderForm.Shipments.Remove(shipmentToDelete))
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The shipment could not be removed."]
                        }
                    ]
                };
            }
            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }


        /// <summary>
        /// Only one line item moves: the first match in the first shipment that holds the SKU. It
        /// moves whole, with the quantity it carries.
        /// </summary>
        public CartResponse MoveLineToShipment(ICart cart, string sku, int shipmentId)
        {
            var orderForm = cart.GetFirstForm();

            var targetShipment = orderForm.Shipments
                .FirstOrDefault(x => x.ShipmentId == shipmentId);

            if (targetShipment == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The shipment does not exist."]
                        }
                    ]
                };
            }

            bool hasUpdated = false;
            foreach (var shipment in orderForm.Shipments)
            {

                // The SKU is compared without regard to case using the invariant culture, so
                // "ABC-1" matches a line with code "abc-1".
                var lineItem = shipment.LineItems.FirstOrDefault(x => x.Code.Equals(sku, StringComparison.InvariantCultureIgnoreCase));
                if (lineItem != null)
                {
                    shipment.LineItems.Remove(lineItem);
                    targetShipment.LineItems.Add(lineItem);
                    hasUpdated = true;
                    // The break stops after the first move. If the line already sat in the target
                    // shipment, it is removed and added back there, and this still counts as an
                    // update.
                    break;
                }
            }


            if (!hasUpdated)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The line does not exist."]
                        }
                    ]
                };
            }
            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        public CartResponse AddPayment(ICart cart, AddPaymentRequest paymentRequest)
        {
            // The payment method must resolve before anything is created; an unknown id returns an
            // error and leaves the cart unsaved.
            var paymentMethod = paymentMethodInstanceService.GetPaymentMethodInstance(paymentRequest.PaymentMethodId);
            if (paymentMethod == null)
            {
                return new CartResponse(cartModelBinderService.BindCart(cart))
                {
                    HasErrors = true,
                    Errors =
                    [
                        new()
                        {
                            Message = ["The payment method does not exist."]
                        }
                    ]
                };
            }
            var payment = paymentMethod.CreatePayment(paymentRequest.Amount, cart);
            var shipment = cart.GetFirstShipment();
            // The name comes from the first shipment's address. With no address, the concatenation
            // of two nulls gives a single space " ".
            payment.CustomerName = shipment.ShippingAddress?.FirstName + " " + shipment.ShippingAddress?.LastName;

            // With UseShippingAddress, the payment shares the first shipment's address object.
            // Otherwise a supplied billing address is copied into a new order address. With
            // neither, the billing address stays unset.
            if (paymentRequest?.UseShippingAddress == true)
            {
                payment.BillingAddress = cart.GetFirstShipment().ShippingAddress;
            }
            else if (paymentRequest?.BillingAddress != null)
            {
                var orderAddress = cart.CreateOrderAddress(Guid.NewGuid().ToString());
                payment.BillingAddress = cartModelBinderService.BindOrderAddress(orderAddress, paymentRequest.BillingAddress);
            }
            payment.AuthorizationCode = paymentRequest?.AuthorizationCode ?? string.Empty;
            // An empty or missing status defaults to Processed, and an empty or missing
            // transaction type defaults to Authorization. Other missing strings become empty
            // strings.
            payment.Status = string.IsNullOrEmpty(paymentRequest?.Status) ? PaymentStatus.Processed.ToString() : paymentRequest!.Status;
            payment.ProviderTransactionID = paymentRequest?.ProviderTransactionID ?? string.Empty;
            payment.ValidationCode = paymentRequest?.ValidationCode ?? string.Empty;
            payment.TransactionID = paymentRequest?.TransactionID ?? string.Empty;
            payment.TransactionType = string.IsNullOrEmpty(paymentRequest?.TransactionType) ? TransactionType.Authorization.ToString() : paymentRequest!.TransactionType;

            // The steps run in order: attach the payment, recompute the form's payment totals, run
            // the payment processor, then persist. The processor therefore sees totals that
            // include the new payment.
            cart.AddPayment(payment, orderGroupFactory);

            cart.GetFirstForm().UpdatePaymentTotals();

            cart.ProcessPayments(paymentProcessor, orderGroupCalculator);

            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };

        }

        public CartResponse UpdatePayment(ICart cart, IPayment updatePayment, UpdatePaymentRequest paymentRequest)
        {
            updatePayment.AuthorizationCode = paymentRequest?.AuthorizationCode ?? string.Empty;
            // Unlike AddPayment, a null or empty status is stored as given and not replaced by
            // Processed. TransactionType still defaults to Authorization, and every field is
            // overwritten even when the request omits it.
            updatePayment.Status = paymentRequest?.Status;
            updatePayment.ProviderTransactionID = paymentRequest?.ProviderTransactionID ?? string.Empty;
            updatePayment.ValidationCode = paymentRequest?.ValidationCode ?? string.Empty;
            updatePayment.TransactionID = paymentRequest?.TransactionID ?? string.Empty;
            updatePayment.TransactionType = string.IsNullOrEmpty(paymentRequest?.TransactionType) ? TransactionType.Authorization.ToString() : paymentRequest!.TransactionType;

            // Totals are recomputed and payments reprocessed after the edits, in the same order as
            // in AddPayment.
            cart.GetFirstForm().UpdatePaymentTotals();

            cart.ProcessPayments(paymentProcessor, orderGroupCalculator);

            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };

        }

        public CartResponse AddNote(ICart cart, string title, string message)
        {

            // A null title becomes "Order Note", but an empty title is kept. The creation time is
            // recorded in UTC.
            cart.Notes.Add(new OrderNote()
            {
                Title = title ?? "Order Note",
                Detail = message,
                Created = DateTime.UtcNow
            });

            orderRepository.Save(cart);

            return new CartResponse(cartModelBinderService.BindCart(cart))
            {
                HasErrors = false
            };
        }

        public OrderResponse ConvertToPurchaseOrder(ICart cart)
        {
            // The purchase order is reloaded by its OrderGroupId so the response reflects the
            // stored order. This method has no error response of its own.
            var orderReference = orderRepository.SaveAsPurchaseOrder(cart);
            var order = orderRepository.Load<IPurchaseOrder>(orderReference.OrderGroupId);

            // The cart is deleted only after the order has been saved and loaded. If either of
            // those throws, the cart is left in place.
            orderRepository.Delete(cart.OrderLink);
            return new OrderResponse(orderModelBinderService.BindOrder(order));
        }

    }
}
