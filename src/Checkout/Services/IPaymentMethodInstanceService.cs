/*
 * Returns the IPaymentMethod instance for the payment method with the given id.
 */
using System;
using EPiServer;
using EPiServer.Commerce.Order;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Talrolor.CommerceApi.Features.Checkout.Services;

public interface IPaymentMethodInstanceService
    {
        IPaymentMethod GetPaymentMethodInstance(Guid paymentMethodId);
    }
