/*
 * Maps Optimizely order group parts to API models and copies API addresses back onto stored
 * addresses. BindOrderForm fans out to BindShipment and BindPayment for each child and maps
 * promotions inline. BindShipment binds its address and line items. When the stored shipping
 * method name is blank, it looks the name up by id in the market's default language.
 * BindCommerceAddress and BindOrderAddress are the two directions of one field mapping. Each call
 * builds fresh models and keeps no state between calls.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;

using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;

using Mediachase.Commerce;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;

using Microsoft.Extensions.Logging;

using CommerceAddress = Talrolor.CommerceApi.Features.Cart.Models.CommerceAddress;
using Payment = Talrolor.CommerceApi.Features.Checkout.Models.Payment;
using CommerceCurrency = Mediachase.Commerce.Currency;
using CommercePayment = EPiServer.Commerce.Order.IPayment;
using CommerceShipment = EPiServer.Commerce.Order.IShipment;

namespace Talrolor.CommerceApi.Features.Cart.Services;

/// <summary>
/// Default implementation of the order group model binder service.
/// </summary>
public partial class DefaultOrderGroupModelBinderService : IOrderGroupModelBinderService
{
    private readonly Infrastructure.Services.IProductImageService _productImageService;

    /// <summary>
    /// Initializes a new instance of <see cref="DefaultOrderGroupModelBinderService"/>.
    /// </summary>
    /// <param name="productImageService">Product image service.</param>
    public DefaultOrderGroupModelBinderService(Infrastructure.Services.IProductImageService productImageService)
    {
        _productImageService = productImageService;
    }

    /// <inheritdoc />
    public virtual OrderForm BindOrderForm(IOrderForm form, IMarket market, CommerceCurrency currency)
    {
        // Coupons are copied into a new list, so the model does not share the form's collection.
        // Promotions are mapped inline, so changing them means overriding BindOrderForm itself.
        // Discount and reward types are sent as enum member names, and Enum.GetName gives null for
        // a value outside the enum.
        return new OrderForm
        {
            Id = form.OrderFormId,
            Name = form.Name,
            AuthorizedPaymentTotal = form.AuthorizedPaymentTotal,
            CapturedPaymentTotal = form.CapturedPaymentTotal,
            Coupons = form.CouponCodes.ToList(),
            Shipments = form.Shipments.Select(s => BindShipment(s, market, currency)).ToList(),
            Payments = form.Payments.Select(p => BindPayment(p)).ToList(),
            Promotions = form.Promotions.Select(p => new Promotion
            {
                Id = p.PromotionGuid,
                CouponCode = p.CouponCode,
                Name = p.Name,
                Description = p.Description,
                SavedAmount = p.SavedAmount,
                DiscountType = Enum.GetName(p.DiscountType),
                RewardType = Enum.GetName(p.RewardType),
                IsRedeemed = p.IsRedeemed
            }).ToList()
        };
    }

    /// <inheritdoc />
    public virtual Shipment BindShipment(CommerceShipment shipment, IMarket market, CommerceCurrency currency)
    {
        // The stored method name wins, and the lookup runs only when that name is null or empty. A
        // shipment without an address yields an empty CommerceAddress rather than null. The
        // shipping cost is computed from market and currency at call time, not read from a stored
        // total.
        return new Shipment
        {
            Id = shipment.ShipmentId,
            ShipmentTrackingNumber = shipment.ShipmentTrackingNumber,
            ShippingMethodId = shipment.ShippingMethodId,
            ShippingMethodName = string.IsNullOrEmpty(shipment.ShippingMethodName)
                ? GetShippingMethodName(shipment.ShippingMethodId, market)
                : shipment.ShippingMethodName,
            ShippingAddress = shipment.ShippingAddress != null
                ? BindCommerceAddress(shipment.ShippingAddress)
                : new CommerceAddress(),
            Lines = shipment.LineItems.Select(l => BindLineItem(l, currency)).ToList(),
            ShippingTotal = shipment.GetShippingCost(market, currency).Amount,
            ShippingDiscountPrice = shipment.GetShipmentDiscountPrice(currency).Amount
        };
    }

    /// <summary>
    /// Finds a shipping method's display name by id and returns an empty string when the id is
    /// unset or no method matches. For example, an id that is not in the fetched list gives "".
    /// </summary>
    private static string GetShippingMethodName(Guid shippingMethodId, IMarket market)
    {
        // Guid.Empty means no method was chosen, so the lookup is skipped.
        if (shippingMethodId == Guid.Empty)
        {
            return string.Empty;
        }

        // Methods are fetched in the market's default language, so the name comes back in that
        // language. Once the id is set, market must not be null.
        var shippingMethods = ShippingManager.GetShippingMethods(market.DefaultLanguage.Name);
        var shippingMethod = shippingMethods.ShippingMethod.FirstOrDefault(x => x.ShippingMethodId == shippingMethodId);

        return shippingMethod?.Name ?? string.Empty;
    }

    /// <inheritdoc />
    public virtual CommerceAddress BindCommerceAddress(IOrderAddress address)
    {
        // Address3 is always empty because no IOrderAddress value feeds it. Only the daytime phone
        // number is exposed as Phone.
        return new CommerceAddress
        {
            Id = address.Id,
            FirstName = address.FirstName,
            LastName = address.LastName,
            Email = address.Email,
            Address = new Address
            {
                Address1 = address.Line1,
                Address2 = address.Line2,
                Address3 = "",
                City = address.City,
                State = address.RegionName,
                Postcode = address.PostalCode,
                Country = new Models.Country
                {
                    Code = address.CountryCode,
                    Name = address.CountryName
                }
            },
            Phone = address.DaytimePhoneNumber
        };
    }

    /// <inheritdoc />
    public virtual IOrderAddress BindOrderAddress(IOrderAddress address, CommerceAddress commerceAddress)
    {
        // Overwrites every mapped field, including with null or empty values; Id and Address3 are
        // not copied. If commerceAddress.Address or its Country is null, the call throws, and the
        // fields assigned before that point stay changed.
        address.FirstName = commerceAddress.FirstName;
        address.LastName = commerceAddress.LastName;
        address.Email = commerceAddress.Email;
        address.Line1 = commerceAddress.Address.Address1;
        address.Line2 = commerceAddress.Address.Address2;
        address.City = commerceAddress.Address.City;
        address.RegionName = commerceAddress.Address.State;
        address.PostalCode = commerceAddress.Address.Postcode;
        address.CountryCode = commerceAddress.Address.Country.Code;
        address.CountryName = commerceAddress.Address.Country.Name;
        address.DaytimePhoneNumber = commerceAddress.Phone;
        return address;
    }

    /// <inheritdoc />
    public virtual Payment BindPayment(CommercePayment payment)
    {
        // A missing billing address also becomes an empty CommerceAddress, as with shipments.
        return new Payment
        {
            Id = payment.PaymentId,
            BillingAddress = payment.BillingAddress != null
                ? BindCommerceAddress(payment.BillingAddress)
                : new CommerceAddress(),
            Amount = payment.Amount,
            AuthorizationCode = payment.AuthorizationCode,
            ProviderTransactionID = payment.ProviderTransactionID,
            Status = payment.Status,
            TransactionID = payment.TransactionID,
            TransactionType = payment.TransactionType,
            ValidationCode = payment.ValidationCode,
            PaymentMethodId = payment.PaymentMethodId,
            PaymentMethodName = payment.PaymentMethodName
        };
    }

    /// <inheritdoc />
    public virtual Note BindNote(IOrderNote note)
    {
        // The note's Detail text is returned as Message.
        return new Note
        {
            Id = note.OrderNoteId,
            Title = note.Title,
            Message = note.Detail,
            CreatedAt = note.Created
        };
    }
}
