/*
 * Wraps a contact's addresses for the address endpoints; the list defaults to empty.
 */
using Talrolor.CommerceApi.Features.Cart.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Customer.Models;
public record CustomerAddressResponse
{
    [Required]
    public IEnumerable<CommerceAddress> CustomerAddresses { get; set; } = [];
}
