/*
 * Enumerates the two roles a commerce address can take: shipping or billing.
 */
using System.ComponentModel.DataAnnotations;
using Talrolor.CommerceApi.Features.Checkout.Models;

namespace Talrolor.CommerceApi.Features.Cart.Models;

public enum AddressType
{
    Shipping,
    Billing
}
