/*
 * Serves one POST endpoint that takes a product code and returns every child variant's SKU with
 * its quantity limits, sale and list prices, promotional discount and stock in one warehouse. The
 * action resolves the product, collects its variant references and codes, and fetches content,
 * list prices, customer-specific sale prices, discounts and inventory in bulk. A private iterator
 * then joins these sets by content reference or SKU code, so each source is queried once rather
 * than once per variant. A customer-context header, checked by an action filter, feeds the
 * sale-price lookup.
 */
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Core;
using Talrolor.CommerceApi.Features.Authentication;
using Talrolor.CommerceApi.Features.Cart.Filters;
using Talrolor.CommerceApi.Features.Products.Models;
using Talrolor.CommerceApi.Features.Products.Services;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Markets;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace Talrolor.CommerceApi.Features.Products;

[ApiController]
[Route("commerceapi/[controller]")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class ProductController : ControllerBase
{
    private readonly ReferenceConverter _referenceConverter;
    private readonly IContentLoader _contentLoader;
    private readonly IRelationRepository _relationRepository;
    private readonly IInventoryService _inventoryService;
    private readonly IWarehouseRepository _warehouseRepository;
    private readonly IMarketService _marketService;
    private readonly ITalrolorPriceService _talrolorPriceService;
    public ProductController(
        ReferenceConverter referenceConverter,
        IContentLoader contentLoader,
        IRelationRepository relationRepository,
        IInventoryService inventoryService,
        IWarehouseRepository warehouseRepository,
        IMarketService marketService,
        ITalrolorPriceService talrolorPriceService)
    {
        _referenceConverter = referenceConverter;
        _contentLoader = contentLoader;
        _relationRepository = relationRepository;
        _inventoryService = inventoryService;
        _warehouseRepository = warehouseRepository;
        _marketService = marketService;
        _talrolorPriceService = talrolorPriceService;
    }

    /// <summary>
    /// Retrieves inventory, discount and pricing information for all SKUs related to a product by product code.
    /// </summary>
    /// <param name="productCode">The unique code identifier of the product for which inventory and price information is requested</param>
    /// <returns>An object containing a list of all SKUs related to the product along with their inventory and price information</returns>
    /// <response code="200">Successful response containing inventory and price information for all SKUs related to the product.</response>
    /// <response code="400">Bad Request indicates that the request was malformed or contained invalid parameters. Specific details about the validation errors will be provided in the response.</response>
    /// <response code="401">Unauthorized indicates that the request lacks a valid authentication token or the token has expired. Specific details about authentication failure will be provided in the response.</response>
    /// <response code="403">The authenticated user does not have permission to access the inventory and price information for the specified product. </response>
    /// <response code="404">Not Found indicates that the product code provided in the request was not found de system. No inventory or price information is available for the specified product or your combination of parameters. Specific details about the not found product and a correction request will be provided in the response.</response>
    /// <response code="500">Internal Server Error indicates that an unexpected error occurred while processing the request. Contact support for assistance, additional diagnostic information may available by a trace id logged in our systems.</response>

    [HttpPost]
    [EnableCors("TalrolorCommerceApiPolicy")]
    [Route("{productCode}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(500)]
    [ValidateCustomerContextActionFilter]
    public IActionResult InventoryPricing(
        [FromHeader(Name = "X-Customer-Context")] CustomerContext customerContext,
        [FromBody]InventoryPricingRequest inventoryPricingRequest,
        [FromRoute] string productCode)
    {
        if (productCode == null) return BadRequest("Product code is required");
        // A code that maps to no catalog content gives an empty reference, and the action answers
        // 404.
        var productReference = _referenceConverter.GetContentLink(productCode);
        if (ContentReference.IsNullOrEmpty(productReference)) return NotFound("Product not found");

        var market = _marketService.GetMarket(inventoryPricingRequest.MarketId);
        if (market == null) return BadRequest("Market not found");
        // Only ProductVariation relations under the product count, so a product without variants
        // gets a 200 with an empty SKU list.
        var variants = _relationRepository.GetChildren<ProductVariation>(productReference);
        // Maps each variant's content reference to its SKU code. This dictionary decides which
        // SKUs appear in the response, and its values become the catalog keys for the price
        // lookups.
        var skuCodesDictionary = _referenceConverter.GetCodes(variants.Select(x => x.Child), CatalogContentType.CatalogEntry);
        var codeKeys = skuCodesDictionary.Select(x => new CatalogKey(x.Value)).ToList();
        // This content is loaded only for MinQuantity and MaxQuantity. Items that don't load as
        // VariationContent in the detected language fall back to defaults later.
        var variantsQuantity = _contentLoader.GetItems(skuCodesDictionary.Keys, LanguageSelector.AutoDetect()).OfType<VariationContent>();
        // List prices are read without the customer context, so they are the same for every
        // shopper. Both price reads use the current UTC time as the validity moment.
        var entriesMsrpPrices = _talrolorPriceService.GetListPrices(market.MarketId, DateTime.UtcNow, codeKeys, inventoryPricingRequest.CurrencyCode);
        var entriesSalesPrices = _talrolorPriceService.GetSalesPrices(market.MarketId, DateTime.UtcNow, codeKeys, inventoryPricingRequest.CurrencyCode, customerContext);
        // Discounts are requested by content reference rather than by SKU code, and they are later
        // matched on that reference.
        var promotionalPrices = _talrolorPriceService.GetDiscountPrices(market, skuCodesDictionary.Keys.ToList(), inventoryPricingRequest.CurrencyCode);
        // An empty or missing warehouse in the body falls back to the default warehouse's code,
        // which is also echoed on every SKU.
        var warehouse = string.IsNullOrEmpty(inventoryPricingRequest.Warehouse) ? _warehouseRepository.GetDefaultWarehouse().Code : inventoryPricingRequest.Warehouse;
        // Inventory is queried across all warehouses and filtered here, so a SKU with no record in
        // the chosen warehouse gets an empty inventory list.
        var inventoryForWarehouse = _inventoryService.QueryByEntry(skuCodesDictionary.Select(x => x.Value).ToList()).Where(x => x.WarehouseCode == warehouse);
        // ToList forces the lazy builder to run here, so any failure while joining surfaces inside
        // the action.
        var response = new InventoryPricingResponse
        {
            SkuWithPriceAndInventory = BuildSkuWithPriceAndInventory(skuCodesDictionary, variantsQuantity, warehouse, entriesMsrpPrices, entriesSalesPrices, promotionalPrices, inventoryForWarehouse).ToList()
        };

        return Ok(response);
    }


    /// <summary>
    /// Lazily yields one result per entry of variantCodes and joins the other sources by lookup.
    /// The dictionaries and lookups are built on the first enumeration.
    /// </summary>
    private static IEnumerable<SkuWithPriceAndInventory> BuildSkuWithPriceAndInventory(
        IDictionary<ContentReference, string> variantCodes,
        IEnumerable<VariationContent> variants,
        string warehouse,
        IEnumerable<Mediachase.Commerce.Pricing.IPriceValue> msrpPrices,
        IEnumerable<Mediachase.Commerce.Pricing.IPriceValue> salePrices,
        IEnumerable<Models.Discount> promotionalPrices,
        IEnumerable<InventoryRecord> inventoryForWarehouse)
    {
        var variantDict = variants.ToDictionary(
            v => v.ContentLink,
            v => v);
        // A SKU code with several list prices, such as quantity-break tiers, keeps the one with the
        // lowest minimum quantity. ToDictionary throws on a repeated key, so each product
        // reference may have at most one discount. Sale prices and inventory use lookups instead:
        // these allow several rows per code and return an empty sequence for a missing code.
        var msrpPricesDict = msrpPrices.OrderBy(p => p.MinQuantity).DistinctBy(p => p.CatalogKey.CatalogEntryCode).ToDictionary(
            p => p.CatalogKey.CatalogEntryCode,
            p => p);
        var promotionalPricesDict = promotionalPrices.ToDictionary(
            d => d.Product,
            d => d);
        var salePricesLookup = salePrices.ToLookup(
            p => p.CatalogKey.CatalogEntryCode);
        var inventoryForWarehouseLookup = inventoryForWarehouse.ToLookup(
            i => i.CatalogEntryCode);
        // One timestamp is shared by every CanPreorder and CanBackorder check, so all records in a
        // response are judged at the same moment.
        var now = DateTime.UtcNow;
        
        foreach (var variantCode in variantCodes)
        {
            // A variant whose content did not load still appears, with quantity limits defaulting
            // to 1 and 100.
            var variantContent = variantDict.GetValueOrDefault(variantCode.Key);
            yield return new SkuWithPriceAndInventory
            {
                Sku = variantCode.Value,
                Warehouse = warehouse,
                MinQuantity = variantContent?.MinQuantity ?? 1,
                MaxQuantity = variantContent?.MaxQuantity ?? 100,
                Pricing = salePricesLookup[variantCode.Value].Select(p =>
                {
                    // Each sale-price row of the SKU gets the single list price for its code and
                    // the same discount. When no list price exists, the sale amount is reused: a
                    // sale price of 80 with no list price reports 80 as both prices. A SKU with no
                    // sale price at all gets an empty pricing list.
                    var msrp = msrpPricesDict.GetValueOrDefault(variantCode.Value);
                    return new Pricing
                    {
                        CurrencyCode = p.UnitPrice.Currency.CurrencyCode,
                        CurrencySymbol = p.UnitPrice.Currency.Format.CurrencySymbol,
                        SalesPrice = p.UnitPrice.Amount,
                        ListPrice = msrp?.UnitPrice.Amount ?? p.UnitPrice.Amount,
                        Discount = promotionalPricesDict.GetValueOrDefault(variantCode.Key)
                    };
                }).ToList(),
                Inventory = inventoryForWarehouseLookup[variantCode.Value].Select(i => new Inventory
                {
                    PurchaseAvailableQuantity = i.PurchaseAvailableQuantity,
                    PurchaseAvailableUtc = i.PurchaseAvailableUtc,
                    PreorderAvailableQuantity = i.PreorderAvailableQuantity,
                    CanPreorder = i.CanPreorder(now),
                    PreorderAvailableUtc = i.PreorderAvailableUtc,
                    BackorderAvailableQuantity = i.BackorderAvailableQuantity,
                    CanBackorder = i.CanBackorder(now),
                    BackorderAvailableUtc = i.BackorderAvailableUtc
                }).ToList()
            };
        }
    }
}
