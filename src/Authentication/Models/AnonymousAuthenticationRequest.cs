/*
 * Optional anonymous id, which becomes the token's jti when given.
 */
namespace Talrolor.CommerceApi.Features.Authentication.Models;

public record AnonymousAuthenticationRequest
{
    public string? AnonymousId { get; init; }
}
