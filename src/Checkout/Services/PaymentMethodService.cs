/*
 * Reads payment methods from the Commerce PaymentManager and maps each row to the API's
 * PaymentMethod model, copying the id, system keyword, name, description, default flag and
 * ordering. It offers three lookups: every active method for a market and language sorted by
 * Ordering, a single method by id, and a single method by system keyword within a language and
 * market. The single lookups return null when no row is found.
 */
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Checkout.Models;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;
using EPiServer.Commerce.Order;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public class PaymentMethodService : IPaymentMethodService
{
    /// <summary>
    /// Builds the list from the request's MarketId and LanguageId through
    /// GetPaymentMethodsByMarketIdAndLanguageCode. It returns an empty list when nothing matches.
    /// </summary>
    public List<PaymentMethod> GetPaymentMethods(PaymentMethodsRequest paymentRequest,
        CustomerContext customerContext, ICart cart)
    {
        var paymentOptions =
            GetPaymentMethodsByMarketIdAndLanguageCode(paymentRequest.MarketId, paymentRequest.LanguageId);

        return paymentOptions?.ToList() ?? [];
    }

    public PaymentMethod GetPaymentMethod(Guid paymentMethodId)
    {
        // Uses the first row of the dataset returned for this id.
        var method = PaymentManager.GetPaymentMethod(paymentMethodId)
            .PaymentMethod
            .FirstOrDefault();
        if (method != null)
            return new()
            {
                PaymentMethodId = method.PaymentMethodId,
                SystemKeyword = method.SystemKeyword,
                FriendlyName = method.Name,
                Description = method.Description,
                IsDefault = method.IsDefault,
                Order = method.Ordering
            };

        return null;
    }

    public PaymentMethod GetPaymentMethod(string paymentMethodKey, string marketId, string languageCode)
    {
        // The language code is passed before the market id, the reverse of this method's parameter
        // order. The null-conditionals yield null when no dataset or table comes back.
        var method = PaymentManager.GetPaymentMethodBySystemName(paymentMethodKey, languageCode, marketId)?.PaymentMethod
            ?.FirstOrDefault();
        if (method != null)
            return new()
            {
                PaymentMethodId = method.PaymentMethodId,
                SystemKeyword = method.SystemKeyword,
                FriendlyName = method.Name,
                Description = method.Description,
                IsDefault = method.IsDefault,
                Order = method.Ordering
            };

        return null;
    }

    public List<PaymentMethod> GetPaymentMethodsByMarketIdAndLanguageCode(string marketId, string languageCode)
    {
        // Keeps active rows whose LanguageId equals languageCode ignoring case, so "EN" matches
        // "en", and sorts them ascending by Ordering. languageCode must not be null, since Equals
        // is called on it.
        var paymentMethods = (from x in PaymentManager.GetPaymentMethodsByMarket(marketId).PaymentMethod
            where x.IsActive && languageCode.Equals(x.LanguageId, StringComparison.OrdinalIgnoreCase)
            orderby x.Ordering
            select new PaymentMethod
            {
                PaymentMethodId = x.PaymentMethodId,
                SystemKeyword = x.SystemKeyword,
                FriendlyName = x.Name,
                Description = x.Description,
                IsDefault = x.IsDefault,
                Order = x.Ordering
            }).ToList();

        return paymentMethods;
    }
}
