/*
 * Looks up payment methods in four ways: for a cart and customer context, by id, by key within a
 * market and language, or all methods for a market and language.
 */
using System;
using System.Collections.Generic;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.ServiceLocation;
using Mediachase.Commerce.Markets;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Talrolor.CommerceApi.Infrastructure.Services;
using Talrolor.CommerceApi.Features.Authentication;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public interface IPaymentMethodService
{
    List<PaymentMethod> GetPaymentMethods(PaymentMethodsRequest paymentRequest, CustomerContext customerContext, ICart cart);
    PaymentMethod GetPaymentMethod(Guid paymentMethodId);
    /// <summary>
    /// Unlike the Guid overload, this one identifies a method by key plus market id and language
    /// code.
    /// </summary>
    PaymentMethod GetPaymentMethod(string paymentMethodKey, string marketId, string languageCode);

    List<PaymentMethod> GetPaymentMethodsByMarketIdAndLanguageCode(string marketId, string languageCode);
}
