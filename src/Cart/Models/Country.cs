/*
 * Country code and name; both start as empty strings rather than null.
 */
namespace Talrolor.CommerceApi.Features.Cart.Models;

public record Country
{
    public string Code { get; set; }
    public string Name { get; set; }

    public Country()
    {
        this.Code = string.Empty;
        this.Name = string.Empty;
    }
}
