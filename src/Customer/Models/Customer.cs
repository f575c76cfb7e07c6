/*
 * API model of a customer contact, with platform ids carried as nullable Guids. Required members
 * must be set when the record is built, and an update is applied only when Id has a value.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Customer.Models;
public record Customer
{
    public Guid? Id { get; init; }
    public Guid? ParentOrganisationId { get; init; }
    [Required]
    public required string Email { get; init; }
    [Required]
    public required string FullName { get; init; }
    [Required]
    public required string FirstName { get; init; }
    public string? MiddleName { get; init; }
    [Required]
    public required string LastName { get; init; }
    public Guid? PreferredShippingAddressId { get; init; }
    public Guid? PreferredBillingAddressId { get; init; }
}
