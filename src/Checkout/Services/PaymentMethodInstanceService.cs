/*
 * Resolves a payment method id to the injected IPaymentMethod handler. It fetches the stored
 * method through IPaymentMethodService, then picks the handler whose SystemKeyword equals that
 * method's keyword.
 */
using EPiServer.Commerce.Order;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Cart.Models;
using Talrolor.CommerceApi.Features.Cart.Services;
using Talrolor.CommerceApi.Features.Checkout.Models;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public class PaymentMethodInstanceService : IPaymentMethodInstanceService
{
    private readonly IEnumerable<IPaymentMethod> _paymentMethods;
    private readonly IPaymentMethodService _paymentMethodService;

    public PaymentMethodInstanceService(IEnumerable<IPaymentMethod> paymentMethods,
        IPaymentMethodService paymentMethodService)
    {
        _paymentMethods = paymentMethods;
        _paymentMethodService = paymentMethodService;
    }

    public IPaymentMethod? GetPaymentMethodInstance(Guid paymentMethodId)
    {
        var method = _paymentMethodService.GetPaymentMethod(paymentMethodId);
        // The first matching handler wins if several share a keyword. The result is null when the
        // id is unknown or no handler has that keyword.
        if (method is not null) 
            return _paymentMethods.FirstOrDefault(x => x.SystemKeyword == method.SystemKeyword);

        return null;
    }
}
