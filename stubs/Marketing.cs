// Stand-in for the commerce platform: campaigns, promotions and the promotion engine, which works
// out the promotions of commerce-data.json on carts and on entry prices.
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal.DataAccess;
using EPiServer.Core;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Pricing;

namespace EPiServer.Commerce.Marketing
{
    /// <summary>What a promotion takes its discount off.</summary>
    public enum DiscountType { Entry, Order }

    /// <summary>How a promotion's amount is read: money off, or a percentage off.</summary>
    public enum RewardType { Money, Percentage }

    public class SalesCampaign(CampaignData data) : IContent
    {
        public ContentReference ContentLink { get; } = new(data.Id);
        public string Name => data.Name;
        public DateTime? ValidFrom => data.ValidFrom;
        public DateTime? ValidUntil => data.ValidUntil;
    }

    public class ScheduleSettings
    {
        public ContentReference CampaignLink { get; init; }
        public bool UseCampaignDate { get; init; }
        public DateTime? ValidFrom { get; init; }
        public DateTime? ValidUntil { get; init; }
    }

    public class PromotionData
    {
        internal PromotionData(PromotionDataRow data)
        {
            Data = data;
            Schedule = new ScheduleSettings
            {
                CampaignLink = new ContentReference(data.Campaign),
                UseCampaignDate = data.UseCampaignDate,
                ValidFrom = data.ValidFrom,
                ValidUntil = data.ValidUntil
            };
        }

        internal PromotionDataRow Data { get; }
        public Guid PromotionGuid => Data.Id;
        public string Name => Data.Name;
        public string Description => Data.Description;
        public ScheduleSettings Schedule { get; }

        internal bool IsActive(DateTime now)
        {
            var campaign = CommerceData.Current.Campaigns.FirstOrDefault(c => c.Id == Data.Campaign);
            var from = Data.UseCampaignDate ? campaign?.ValidFrom : Data.ValidFrom;
            var until = Data.UseCampaignDate ? campaign?.ValidUntil : Data.ValidUntil;
            return (from is null || from <= now) && (until is null || now < until);
        }

        internal decimal DiscountOn(decimal amount, decimal quantity) => Math.Min(amount, Math.Round(
            Data.Reward == RewardType.Percentage ? amount * Data.Amount / 100m : Data.Amount * quantity, 2));
    }

    public class DiscountPrice
    {
        public Money Price { get; init; }
        public PromotionData Promotion { get; init; }
    }

    public class DiscountedEntry
    {
        public ContentReference EntryLink { get; init; }
        public IEnumerable<DiscountPrice> DiscountPrices { get; init; } = [];
    }

    public class RewardDescription
    {
        public PromotionData Promotion { get; init; }
        public string AppliedCoupon { get; init; }
        public decimal SavedAmount { get; init; }
    }

    public class PromotionEngineSettings;

    public class PromotionInformation
    {
        public Guid PromotionGuid { get; set; }
        public string CouponCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal SavedAmount { get; set; }
        public DiscountType DiscountType { get; set; }
        public RewardType RewardType { get; set; }
        public bool IsRedeemed { get; set; }
    }

    public interface IPromotionEngine
    {
        IEnumerable<RewardDescription> Run(IOrderGroup orderGroup, PromotionEngineSettings settings);
        IEnumerable<DiscountedEntry> GetDiscountPrices(IEnumerable<ContentReference> entryLinks, IMarket market, Currency currency);
    }

    public class InMemoryPromotionEngine(IPriceService priceService) : IPromotionEngine
    {
        private static IEnumerable<PromotionData> ActivePromotions(DateTime now) =>
            CommerceData.Current.Promotions.Select(p => new PromotionData(p)).Where(p => p.IsActive(now));

        /// <summary>
        /// Works the active promotions out on each form: entry promotions first, each on the lines
        /// of its entries, then order promotions on what the lines come to. A promotion with a
        /// coupon applies only while that coupon is on the form.
        /// </summary>
        public IEnumerable<RewardDescription> Run(IOrderGroup orderGroup, PromotionEngineSettings settings)
        {
            // The settings argument is ignored, so every run writes its discounts onto the lines
            // and forms, whereas the platform's engine follows its settings, which can ask for the
            // rewards without applying them.
            var rewards = new List<RewardDescription>();
            foreach (var form in orderGroup.Forms.Cast<InMemoryOrderForm>())
            {
                var lines = form.Shipments.SelectMany(s => s.LineItems).Cast<InMemoryLineItem>().ToList();
                lines.ForEach(l => l.EntryDiscountAmount = 0);
                form.OrderDiscountAmount = 0;
                form.Promotions.Clear();

                // Promotions run in enum order, Entry before Order, and in file order within each,
                // with no priorities or exclusions between them; the platform's engine weighs
                // campaign priority and promotion exclusions.
                foreach (var promotion in ActivePromotions(DateTime.UtcNow).OrderBy(p => p.Data.Target))
                {
                    string coupon = null;
                    if (!string.IsNullOrEmpty(promotion.Data.CouponCode))
                    {
                        coupon = form.CouponCodes.FirstOrDefault(c => c.Equals(promotion.Data.CouponCode, StringComparison.OrdinalIgnoreCase));
                        if (coupon is null) continue;
                    }

                    decimal saved = 0;
                    if (promotion.Data.Target == DiscountType.Entry)
                    {
                        foreach (var line in lines.Where(l => promotion.Data.Entries.Contains(l.Code)))
                        {
                            var discount = promotion.DiscountOn(line.PlacedPrice * line.Quantity - line.EntryDiscountAmount, line.Quantity);
                            line.EntryDiscountAmount += discount;
                            saved += discount;
                        }
                    }
                    else
                    {
                        saved = promotion.DiscountOn(lines.Sum(l => l.PlacedPrice * l.Quantity - l.EntryDiscountAmount) - form.OrderDiscountAmount, 1);
                        form.OrderDiscountAmount += saved;
                    }

                    if (saved <= 0) continue;
                    form.Promotions.Add(new PromotionInformation
                    {
                        PromotionGuid = promotion.PromotionGuid,
                        CouponCode = coupon ?? string.Empty,
                        Name = promotion.Name,
                        Description = promotion.Description,
                        SavedAmount = saved,
                        DiscountType = promotion.Data.Target,
                        RewardType = promotion.Data.Reward,
                        IsRedeemed = true
                    });
                    rewards.Add(new RewardDescription { Promotion = promotion, AppliedCoupon = coupon, SavedAmount = saved });
                }
            }
            return rewards;
        }

        /// <summary>
        /// The price each entry has after each entry promotion that needs no coupon, taken off its
        /// price for all customers in the market and currency.
        /// </summary>
        public IEnumerable<DiscountedEntry> GetDiscountPrices(IEnumerable<ContentReference> entryLinks, IMarket market, Currency currency)
        {
            var now = DateTime.UtcNow;
            var promotions = ActivePromotions(now).Where(p => p.Data.Target == DiscountType.Entry && string.IsNullOrEmpty(p.Data.CouponCode)).ToList();
            foreach (var link in entryLinks)
            {
                var entry = CommerceData.Current.Catalog.FirstOrDefault(e => e.Id == link.ID);
                if (entry is null) continue;
                var price = priceService.GetPrices(market.MarketId, now, [new CatalogKey(entry.Code)], new PriceFilter { Currencies = [currency], CustomerPricing = [CustomerPricing.AllCustomers] })
                    .Select(p => (decimal?)p.UnitPrice.Amount).Min();
                var discountPrices = promotions.Where(p => price is not null && p.Data.Entries.Contains(entry.Code))
                    .Select(p => new DiscountPrice { Price = new Money(price.Value - p.DiscountOn(price.Value, 1), currency), Promotion = p })
                    .ToList();
                if (discountPrices.Count > 0) yield return new DiscountedEntry { EntryLink = link, DiscountPrices = discountPrices };
            }
        }
    }
}
