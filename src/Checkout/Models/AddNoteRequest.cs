/*
 * Request body for adding a sales note; only the message is required.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrolor.CommerceApi.Features.Checkout.Models;

public record AddNoteRequest
{
    /// <summary>
    /// Sale notes title
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Sales notes message
    /// </summary>
    public required string Message { get; set; }
}
