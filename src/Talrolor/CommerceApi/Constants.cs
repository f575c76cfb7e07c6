namespace Talrolor.CommerceApi;

public static class Constants
{
    /// <summary>
    /// The price code of the MSRP price group, which holds the list prices.
    /// </summary>
    public const string MSRP = "MSRP";
}
