namespace Talrolor.CommerceApi.Features.Products.Models;

public record Inventory
{
    public decimal PurchaseAvailableQuantity { get; set; }
    public DateTime PurchaseAvailableUtc { get; set; }
    public decimal BackorderAvailableQuantity { get; set; }
    public bool CanBackorder { get; set; }
    public DateTime BackorderAvailableUtc { get; set; }
    public decimal PreorderAvailableQuantity { get; set; }
    public bool CanPreorder { get; set; }
    public DateTime PreorderAvailableUtc { get; set; }
}
