// Stand-in for the commerce platform: the order model (carts, purchase orders, forms, shipments,
// line items, payments, addresses, notes), its extension methods and the line item checks that
// work from commerce-data.json.
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order.Internal.DataAccess;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Pricing;

namespace EPiServer.Commerce.Order
{
    public class OrderReference(int orderGroupId)
    {
        public int OrderGroupId { get; } = orderGroupId;
    }

    public interface IOrderGroup
    {
        OrderReference OrderLink { get; }
        string Name { get; }
        Guid CustomerId { get; }
        MarketId MarketId { get; }
        Currency Currency { get; }
        DateTime? Modified { get; }
        ICollection<IOrderForm> Forms { get; }
        ICollection<IOrderNote> Notes { get; }
    }

    public interface ICart : IOrderGroup;

    public interface IPurchaseOrder : IOrderGroup
    {
        string OrderNumber { get; }
        DateTime? ExpirationDate { get; }
    }

    public interface IOrderForm
    {
        int OrderFormId { get; }
        string Name { get; }
        decimal AuthorizedPaymentTotal { get; set; }
        decimal CapturedPaymentTotal { get; set; }
        ICollection<string> CouponCodes { get; }
        ICollection<IShipment> Shipments { get; }
        ICollection<IPayment> Payments { get; }
        IList<PromotionInformation> Promotions { get; }
    }

    public interface IShipment
    {
        int ShipmentId { get; }
        string ShipmentTrackingNumber { get; }
        Guid ShippingMethodId { get; set; }
        string ShippingMethodName { get; }
        IOrderAddress ShippingAddress { get; set; }
        ICollection<ILineItem> LineItems { get; }
    }

    public interface ILineItem
    {
        int LineItemId { get; }
        string Code { get; }
        string DisplayName { get; set; }
        decimal Quantity { get; set; }
        decimal PlacedPrice { get; set; }
    }

    public interface IPayment
    {
        int PaymentId { get; }
        Guid PaymentMethodId { get; }
        string PaymentMethodName { get; }
        decimal Amount { get; }
        IOrderAddress BillingAddress { get; set; }
        string CustomerName { get; set; }
        string AuthorizationCode { get; set; }
        string ProviderTransactionID { get; set; }
        string Status { get; set; }
        string TransactionID { get; set; }
        string TransactionType { get; set; }
        string ValidationCode { get; set; }
    }

    public interface IOrderAddress
    {
        string Id { get; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Email { get; set; }
        string Line1 { get; set; }
        string Line2 { get; set; }
        string City { get; set; }
        string RegionName { get; set; }
        string PostalCode { get; set; }
        string CountryCode { get; set; }
        string CountryName { get; set; }
        string DaytimePhoneNumber { get; set; }
    }

    public interface IOrderNote
    {
        int? OrderNoteId { get; }
        string Title { get; }
        string Detail { get; }
        DateTime Created { get; }
    }

    public enum ValidationIssue
    {
        None,
        CannotProcessDueToMissingOrderStatus,
        RemovedDueToCodeMissing,
        RemovedDueToNotAvailableInMarket,
        RemovedDueToInactiveWarehouse,
        RemovedDueToMissingInventoryInformation,
        RemovedDueToInvalidPrice,
        RemovedDueToInsufficientQuantityInInventory,
        RemovedDueToInvalidMaxQuantitySetting,
        RemovedDueToUnavailableCatalog,
        RemovedDueToUnavailableItem,
        RemovedGiftDueToInsufficientQuantityInInventory,
        AdjustedQuantityByMinQuantity,
        AdjustedQuantityByMaxQuantity,
        AdjustedQuantityByAvailableQuantity,
        AdjustedQuantityByBackorderQuantity,
        AdjustedQuantityByPreorderQuantity,
        RejectedInventoryRequestDueToInsufficientQuantity,
        PlacedPricedChanged
    }

    public interface IOrderGroupFactory
    {
        ILineItem CreateLineItem(string code, IOrderGroup orderGroup);
        IShipment CreateShipment(IOrderGroup orderGroup);
    }

    /// <summary>Handed to ProcessPayments; the stand-in's totals are the order group's extension methods.</summary>
    public interface IOrderGroupCalculator;

    public class PaymentProcessingResult(bool isSuccessful, string message)
    {
        public bool IsSuccessful { get; } = isSuccessful;
        public string Message { get; } = message;
    }

    public interface IPaymentProcessor
    {
        PaymentProcessingResult ProcessPayment(IOrderGroup orderGroup, IPayment payment, IShipment shipment);
    }

    public interface IPaymentMethod
    {
        string SystemKeyword { get; }
        IPayment CreatePayment(decimal amount, IOrderGroup orderGroup);
    }

    public interface ILineItemValidator
    {
        /// <summary>False when the line must be removed.</summary>
        bool Validate(ILineItem lineItem, MarketId marketId, Action<ILineItem, ValidationIssue> onValidationError);
    }

    public interface IPlacedPriceProcessor
    {
        /// <summary>False when the line must be removed.</summary>
        bool UpdatePlacedPrice(ILineItem lineItem, CustomerContact customerContact, MarketId marketId, Currency currency, Action<ILineItem, ValidationIssue> onValidationError);
    }

    public interface IInventoryProcessor
    {
        /// <summary>False when the line must be removed.</summary>
        bool UpdateInventoryOrRemoveLineItem(ILineItem lineItem, Action<ILineItem, ValidationIssue> onValidationError);
    }

    public class CartFilter
    {
        public Guid? CustomerId { get; set; }
        public bool ReturnTotalCount { get; set; }
    }

    public class OrderSearchResults<T>(IEnumerable<T> orders, int totalCount)
    {
        public IEnumerable<T> Orders { get; } = orders;
        public int TotalCount { get; } = totalCount;
    }

    public interface IOrderSearchService
    {
        OrderSearchResults<ICart> FindCarts(CartFilter filter);
    }

    public interface IOrderRepository
    {
        T LoadOrCreateCart<T>(Guid customerId, string name, ICurrentMarket currentMarket) where T : class, ICart;
        T Load<T>(int orderGroupId) where T : class, IOrderGroup;
        OrderReference Save(IOrderGroup orderGroup);
        OrderReference SaveAsPurchaseOrder(IOrderGroup cart);
        void Delete(OrderReference orderLink);
    }

    /// <summary>Checks each line against its catalog entry: that it exists, is sold in the market, and its quantity limits.</summary>
    public class CatalogLineItemValidator : ILineItemValidator
    {
        public bool Validate(ILineItem lineItem, MarketId marketId, Action<ILineItem, ValidationIssue> onValidationError)
        {
            var entry = CommerceData.Current.FindEntry(lineItem.Code);
            if (entry is null)
            {
                onValidationError(lineItem, ValidationIssue.RemovedDueToCodeMissing);
                return false;
            }
            if (entry.Markets.Count > 0 && !entry.Markets.Contains(marketId.Value, StringComparer.OrdinalIgnoreCase))
            {
                onValidationError(lineItem, ValidationIssue.RemovedDueToNotAvailableInMarket);
                return false;
            }
            if (entry.MinQuantity is decimal min && lineItem.Quantity < min)
            {
                lineItem.Quantity = min;
                onValidationError(lineItem, ValidationIssue.AdjustedQuantityByMinQuantity);
            }
            if (entry.MaxQuantity is decimal max && lineItem.Quantity > max)
            {
                lineItem.Quantity = max;
                onValidationError(lineItem, ValidationIssue.AdjustedQuantityByMaxQuantity);
            }
            return true;
        }
    }

    /// <summary>Places the lowest price for all customers, or for the contact's price group.</summary>
    public class PriceServicePlacedPriceProcessor(IPriceService priceService) : IPlacedPriceProcessor
    {
        public bool UpdatePlacedPrice(ILineItem lineItem, CustomerContact customerContact, MarketId marketId, Currency currency, Action<ILineItem, ValidationIssue> onValidationError)
        {
            List<CustomerPricing> pricings = [CustomerPricing.AllCustomers];
            if (!string.IsNullOrEmpty(customerContact?.EffectiveCustomerGroup))
            {
                pricings.Add(new CustomerPricing(CustomerPricing.PriceType.PriceGroup, customerContact.EffectiveCustomerGroup));
            }
            var price = priceService.GetPrices(marketId, DateTime.UtcNow, [new CatalogKey(lineItem.Code)], new PriceFilter { Currencies = [currency], CustomerPricing = pricings })
                .Select(p => (decimal?)p.UnitPrice.Amount).Min();
            if (price is null)
            {
                onValidationError(lineItem, ValidationIssue.RemovedDueToInvalidPrice);
                return false;
            }
            if (lineItem.PlacedPrice != price.Value)
            {
                if (lineItem.PlacedPrice != 0) onValidationError(lineItem, ValidationIssue.PlacedPricedChanged);
                lineItem.PlacedPrice = price.Value;
            }
            return true;
        }
    }

    /// <summary>Holds each line to what the default warehouse can sell now.</summary>
    public class WarehouseInventoryProcessor(IInventoryService inventoryService, IWarehouseRepository warehouseRepository) : IInventoryProcessor
    {
        public bool UpdateInventoryOrRemoveLineItem(ILineItem lineItem, Action<ILineItem, ValidationIssue> onValidationError)
        {
            var warehouse = warehouseRepository.GetDefaultWarehouse()?.Code;
            var record = inventoryService.QueryByEntry([lineItem.Code]).FirstOrDefault(r => r.WarehouseCode == warehouse);
            if (record is null)
            {
                onValidationError(lineItem, ValidationIssue.RemovedDueToMissingInventoryInformation);
                return false;
            }
            if (record.PurchaseAvailableQuantity <= 0)
            {
                onValidationError(lineItem, ValidationIssue.RemovedDueToInsufficientQuantityInInventory);
                return false;
            }
            if (lineItem.Quantity > record.PurchaseAvailableQuantity)
            {
                lineItem.Quantity = record.PurchaseAvailableQuantity;
                onValidationError(lineItem, ValidationIssue.AdjustedQuantityByAvailableQuantity);
            }
            return true;
        }
    }

    public class OrderGroupCalculator : IOrderGroupCalculator;

    public static class OrderGroupExtensions
    {
        public static IOrderForm GetFirstForm(this IOrderGroup orderGroup) => orderGroup.Forms.First();

        public static IShipment GetFirstShipment(this IOrderGroup orderGroup) => orderGroup.GetFirstForm().Shipments.First();

        public static IEnumerable<ILineItem> GetAllLineItems(this IOrderGroup orderGroup) =>
            orderGroup.Forms.SelectMany(f => f.Shipments).SelectMany(s => s.LineItems).ToList();

        public static ILineItem CreateLineItem(this IOrderGroup orderGroup, string code, IOrderGroupFactory orderGroupFactory) =>
            orderGroupFactory.CreateLineItem(code, orderGroup);

        public static void AddLineItem(this IOrderGroup orderGroup, ILineItem lineItem) => orderGroup.GetFirstShipment().LineItems.Add(lineItem);

        /// <summary>A quantity of zero or less takes the line out of the shipment.</summary>
        public static void UpdateLineItemQuantity(this IOrderGroup orderGroup, IShipment shipment, ILineItem lineItem, decimal quantity)
        {
            if (quantity <= 0)
            {
                shipment.LineItems.Remove(lineItem);
                return;
            }
            lineItem.Quantity = quantity;
        }

        public static IShipment CreateShipment(this IOrderGroup orderGroup, IOrderGroupFactory orderGroupFactory) => orderGroupFactory.CreateShipment(orderGroup);

        public static IOrderAddress CreateOrderAddress(this IOrderGroup orderGroup, string id) => new InMemoryOrderAddress { Id = id };

        public static void AddPayment(this IOrderGroup orderGroup, IPayment payment, IOrderGroupFactory orderGroupFactory) =>
            orderGroup.GetFirstForm().Payments.Add(payment);

        public static IEnumerable<PaymentProcessingResult> ProcessPayments(this IOrderGroup orderGroup, IPaymentProcessor paymentProcessor, IOrderGroupCalculator orderGroupCalculator) =>
            orderGroup.Forms.SelectMany(f => f.Payments)
                .Select(p => paymentProcessor.ProcessPayment(orderGroup, p, orderGroup.GetFirstShipment()))
                .ToList();

        /// <summary>Sets the form's authorized and captured totals from its processed payments.</summary>
        public static void UpdatePaymentTotals(this IOrderForm orderForm)
        {
            var processed = orderForm.Payments.Where(p => p.Status == PaymentStatus.Processed.ToString()).ToList();
            orderForm.AuthorizedPaymentTotal = processed.Where(p => p.TransactionType == TransactionType.Authorization.ToString()).Sum(p => p.Amount);
            orderForm.CapturedPaymentTotal = processed.Where(p => p.TransactionType == TransactionType.Capture.ToString() || p.TransactionType == TransactionType.Sale.ToString()).Sum(p => p.Amount);
        }

        public static void ValidateOrRemoveLineItems(this IOrderGroup orderGroup, Action<ILineItem, ValidationIssue> onValidationError, ILineItemValidator lineItemValidator) =>
            RemoveLineItems(orderGroup, line => lineItemValidator.Validate(line, orderGroup.MarketId, onValidationError));

        public static void UpdatePlacedPriceOrRemoveLineItems(this IOrderGroup orderGroup, CustomerContact customerContact, Action<ILineItem, ValidationIssue> onValidationError, IPlacedPriceProcessor placedPriceProcessor) =>
            RemoveLineItems(orderGroup, line => placedPriceProcessor.UpdatePlacedPrice(line, customerContact, orderGroup.MarketId, orderGroup.Currency, onValidationError));

        public static void UpdateInventoryOrRemoveLineItems(this IOrderGroup orderGroup, Action<ILineItem, ValidationIssue> onValidationError, IInventoryProcessor inventoryProcessor) =>
            RemoveLineItems(orderGroup, line => inventoryProcessor.UpdateInventoryOrRemoveLineItem(line, onValidationError));

        private static void RemoveLineItems(IOrderGroup orderGroup, Func<ILineItem, bool> keep)
        {
            foreach (var shipment in orderGroup.Forms.SelectMany(f => f.Shipments))
            {
                foreach (var lineItem in shipment.LineItems.ToList().Where(l => !keep(l)))
                {
                    shipment.LineItems.Remove(lineItem);
                }
            }
        }

        public static IEnumerable<RewardDescription> ApplyDiscounts(this IOrderGroup orderGroup, IPromotionEngine promotionEngine, PromotionEngineSettings settings) =>
            promotionEngine.Run(orderGroup, settings);

        public static Money GetSubTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.GetAllLineItems().Sum(l => l.PlacedPrice * l.Quantity - l.GetEntryDiscount()), orderGroup.Currency);

        public static Money GetOrderDiscountTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.Forms.Cast<InMemoryOrderForm>().Sum(f => f.OrderDiscountAmount), orderGroup.Currency);

        public static Money GetTaxTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.GetAllLineItems().Sum(l => l.GetSalesTax(orderGroup.Currency).Amount), orderGroup.Currency);

        public static Money GetShippingSubTotal(this IOrderGroup orderGroup)
        {
            var market = new Mediachase.Commerce.Markets.InMemoryMarketService().GetMarket(orderGroup.MarketId);
            return new(orderGroup.Forms.SelectMany(f => f.Shipments).Sum(s => s.GetShippingCost(market, orderGroup.Currency).Amount), orderGroup.Currency);
        }

        public static Money GetShippingDiscountTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.Forms.SelectMany(f => f.Shipments).Sum(s => s.GetShipmentDiscountPrice(orderGroup.Currency).Amount), orderGroup.Currency);

        public static Money GetShippingTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.GetShippingSubTotal().Amount - orderGroup.GetShippingDiscountTotal().Amount, orderGroup.Currency);

        public static Money GetTotal(this IOrderGroup orderGroup) =>
            new(orderGroup.GetSubTotal().Amount - orderGroup.GetOrderDiscountTotal().Amount + orderGroup.GetShippingTotal().Amount + orderGroup.GetTaxTotal().Amount, orderGroup.Currency);

        /// <summary>The rate of the shipment's method, 0 while it has none.</summary>
        public static Money GetShippingCost(this IShipment shipment, IMarket market, Currency currency) =>
            new(BasePriceShippingPlugin.BasePrice(shipment.ShippingMethodId) ?? 0, currency);

        /// <summary>The stand-in's promotions take nothing off shipping.</summary>
        public static Money GetShipmentDiscountPrice(this IShipment shipment, Currency currency) => new(0, currency);
    }

    public static class LineItemExtensions
    {
        public static EntryContentBase GetEntryContent(this ILineItem lineItem)
        {
            var entry = CommerceData.Current.FindEntry(lineItem.Code);
            return entry is null ? null : EntryContentBase.FromData(entry);
        }

        public static decimal GetEntryDiscount(this ILineItem lineItem) => ((InMemoryLineItem)lineItem).EntryDiscountAmount;

        public static Money GetDiscountedPrice(this ILineItem lineItem, Currency currency) =>
            new(lineItem.PlacedPrice * lineItem.Quantity - lineItem.GetEntryDiscount(), currency);

        /// <summary>The stand-in has no tax rules, so lines carry no sales tax.</summary>
        public static Money GetSalesTax(this ILineItem lineItem, Currency currency) => new(0, currency);
    }
}

namespace EPiServer.Commerce.Order.Internal
{
    /// <summary>Moves the carts of one customer id to another, as on sign-in.</summary>
    public class CartMigrator
    {
        /// <summary>
        /// Carts are only moved to the other customer id here, not merged. A customer who already
        /// has a cart of the same name ends up with two, and LoadOrCreateCart then returns one of
        /// them. The platform's migrator merges the lines into the existing cart.
        /// </summary>
        public virtual void MigrateCarts(Guid fromCustomerId, Guid toCustomerId)
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                foreach (var cart in data.Orders.Values.OfType<InMemoryCart>().Where(c => c.CustomerId == fromCustomerId))
                {
                    cart.CustomerId = toCustomerId;
                }
            }
        }
    }
}

namespace EPiServer.Commerce.Order.Internal.DataAccess
{
    public abstract class InMemoryOrderGroup : IOrderGroup
    {
        public OrderReference OrderLink { get; internal set; } = new(0);
        public string Name { get; init; }
        public Guid CustomerId { get; internal set; }
        public MarketId MarketId { get; init; }
        public Currency Currency { get; init; }
        public DateTime? Modified { get; internal set; }
        public ICollection<IOrderForm> Forms { get; init; } = new List<IOrderForm>();
        public ICollection<IOrderNote> Notes { get; init; } = new List<IOrderNote>();
    }

    public class InMemoryCart : InMemoryOrderGroup, ICart;

    public class InMemoryPurchaseOrder : InMemoryOrderGroup, IPurchaseOrder
    {
        public string OrderNumber { get; init; }
        public DateTime? ExpirationDate { get; init; }
    }

    public class InMemoryOrderForm : IOrderForm
    {
        public int OrderFormId { get; internal set; }
        public string Name { get; init; } = "Default";
        public decimal AuthorizedPaymentTotal { get; set; }
        public decimal CapturedPaymentTotal { get; set; }
        public ICollection<string> CouponCodes { get; } = new List<string>();
        public ICollection<IShipment> Shipments { get; } = new List<IShipment>();
        public ICollection<IPayment> Payments { get; } = new List<IPayment>();
        public IList<PromotionInformation> Promotions { get; } = new List<PromotionInformation>();
        internal decimal OrderDiscountAmount { get; set; }
    }

    public class InMemoryShipment : IShipment
    {
        public int ShipmentId { get; internal set; }
        public string ShipmentTrackingNumber { get; set; } = string.Empty;
        public Guid ShippingMethodId { get; set; }
        public string ShippingMethodName { get; set; } = string.Empty;
        public IOrderAddress ShippingAddress { get; set; }
        public ICollection<ILineItem> LineItems { get; } = new List<ILineItem>();
    }

    public class InMemoryLineItem : ILineItem
    {
        public int LineItemId { get; internal set; }
        public string Code { get; init; }
        public string DisplayName { get; set; }
        public decimal Quantity { get; set; }
        public decimal PlacedPrice { get; set; }
        internal decimal EntryDiscountAmount { get; set; }
    }

    public class InMemoryPayment : IPayment
    {
        public int PaymentId { get; internal set; }
        public Guid PaymentMethodId { get; init; }
        public string PaymentMethodName { get; init; }
        public decimal Amount { get; init; }
        public IOrderAddress BillingAddress { get; set; }
        public string CustomerName { get; set; }
        public string AuthorizationCode { get; set; }
        public string ProviderTransactionID { get; set; }
        public string Status { get; set; }
        public string TransactionID { get; set; }
        public string TransactionType { get; set; }
        public string ValidationCode { get; set; }
    }

    public class InMemoryOrderAddress : IOrderAddress
    {
        public string Id { get; init; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string RegionName { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string DaytimePhoneNumber { get; set; }
    }

    public class InMemoryOrderGroupFactory : IOrderGroupFactory
    {
        public ILineItem CreateLineItem(string code, IOrderGroup orderGroup) => new InMemoryLineItem { Code = code };
        public IShipment CreateShipment(IOrderGroup orderGroup) => new InMemoryShipment();
    }

    public class InMemoryOrderSearchService : IOrderSearchService
    {
        public OrderSearchResults<ICart> FindCarts(CartFilter filter)
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                var carts = data.Orders.Values.OfType<ICart>().Where(c => filter.CustomerId is null || c.CustomerId == filter.CustomerId).ToList();
                return new OrderSearchResults<ICart>(carts, filter.ReturnTotalCount ? carts.Count : 0);
            }
        }
    }

    /// <summary>The order store: carts and purchase orders live in CommerceData.Orders.</summary>
    public class InMemoryOrderRepository : IOrderRepository
    {
        public T LoadOrCreateCart<T>(Guid customerId, string name, ICurrentMarket currentMarket) where T : class, ICart
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                var cart = data.Orders.Values.OfType<T>().FirstOrDefault(c => c.CustomerId == customerId && c.Name == name);
                if (cart is not null) return cart;
            }
            var market = currentMarket.GetCurrentMarket();
            var form = new InMemoryOrderForm();
            form.Shipments.Add(new InMemoryShipment());
            return new InMemoryCart { Name = name, CustomerId = customerId, MarketId = market.MarketId, Currency = market.DefaultCurrency, Forms = [form] } as T;
        }

        public T Load<T>(int orderGroupId) where T : class, IOrderGroup
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                return data.Orders.GetValueOrDefault(orderGroupId) as T;
            }
        }

        /// <summary>Stores the order group, giving it and each new part an id.</summary>
        public OrderReference Save(IOrderGroup orderGroup)
        {
            var data = CommerceData.Current;
            var order = (InMemoryOrderGroup)orderGroup;
            lock (data.SyncRoot)
            {
                if (order.OrderLink.OrderGroupId == 0) order.OrderLink = new OrderReference(data.NextId());
                foreach (var form in order.Forms.Cast<InMemoryOrderForm>())
                {
                    if (form.OrderFormId == 0) form.OrderFormId = data.NextId();
                    foreach (var shipment in form.Shipments.Cast<InMemoryShipment>())
                    {
                        if (shipment.ShipmentId == 0) shipment.ShipmentId = data.NextId();
                        foreach (var lineItem in shipment.LineItems.Cast<InMemoryLineItem>().Where(l => l.LineItemId == 0))
                        {
                            lineItem.LineItemId = data.NextId();
                        }
                    }
                    foreach (var payment in form.Payments.Cast<InMemoryPayment>().Where(p => p.PaymentId == 0))
                    {
                        payment.PaymentId = data.NextId();
                    }
                }
                foreach (var note in order.Notes.OfType<OrderNote>().Where(n => n.OrderNoteId is null))
                {
                    note.OrderNoteId = data.NextId();
                }
                order.Modified = DateTime.UtcNow;
                data.Orders[order.OrderLink.OrderGroupId] = order;
                return order.OrderLink;
            }
        }

        /// <summary>
        /// The new purchase order gets new lists, but they hold the cart's own form, shipment, line
        /// and note objects. Later changes to the cart therefore show in the order here, whereas
        /// the platform stores the purchase order as separate records.
        /// </summary>
        public OrderReference SaveAsPurchaseOrder(IOrderGroup cart)
        {
            var orderNumber = CommerceData.Current.NextId();
            var purchaseOrder = new InMemoryPurchaseOrder
            {
                OrderNumber = "PO" + orderNumber,
                Name = cart.Name,
                CustomerId = cart.CustomerId,
                MarketId = cart.MarketId,
                Currency = cart.Currency,
                Forms = cart.Forms.ToList(),
                Notes = cart.Notes.ToList()
            };
            return Save(purchaseOrder);
        }

        public void Delete(OrderReference orderLink)
        {
            var data = CommerceData.Current;
            lock (data.SyncRoot)
            {
                data.Orders.Remove(orderLink.OrderGroupId);
            }
        }
    }
}
