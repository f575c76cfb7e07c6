// Stand-in for the commerce platform: catalog and media content, content loading, code lookups,
// catalog relations, the site definition and URL building, all read from commerce-data.json.
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Mediachase.Commerce.Core;

namespace EPiServer.Core
{
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference EmptyReference = new(0);

        public ContentReference(int id) => ID = id;

        public int ID { get; }

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink is null || contentLink.ID == 0;

        public bool Equals(ContentReference other) => other is not null && other.ID == ID;
        public override bool Equals(object obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => ID;
        public override string ToString() => ID.ToString(CultureInfo.InvariantCulture);
    }

    public interface IContentData { }

    public interface IContent : IContentData
    {
        ContentReference ContentLink { get; }
        string Name { get; }
    }

    public interface IContentImage : IContent { }

    public class LanguageSelector
    {
        public static LanguageSelector AutoDetect() => new();
    }

    public class MediaContent(MediaData data) : IContent
    {
        public ContentReference ContentLink { get; } = new(data.Id);
        public string Name => data.Name;
    }

    public class ImageContent(MediaData data) : MediaContent(data), IContentImage;
}

namespace EPiServer
{
    public interface IContentLoader
    {
        bool TryGet<T>(ContentReference contentLink, out T content);
        T Get<T>(ContentReference contentLink);
        IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LanguageSelector selector);
    }

    /// <summary>Loads catalog entries, media and campaigns by their content id.</summary>
    public class InMemoryContentLoader : IContentLoader
    {
        public bool TryGet<T>(ContentReference contentLink, out T content)
        {
            if (Load(contentLink) is T found)
            {
                content = found;
                return true;
            }
            content = default;
            return false;
        }

        /// <summary>
        /// Content that is missing or of another type throws KeyNotFoundException in this stub,
        /// where the platform's loader throws its own content-not-found or type-mismatch
        /// exceptions.
        /// </summary>
        public T Get<T>(ContentReference contentLink) =>
            Load(contentLink) is T found ? found : throw new KeyNotFoundException($"No content {contentLink} of type {typeof(T).Name}");

        /// <summary>
        /// The language selector is ignored in this stub, so each item comes in its one stored
        /// form, unlike the platform's loader, which loads the language branch that the selector
        /// picks.
        /// </summary>
        public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LanguageSelector selector) =>
            contentLinks.Select(Load).Where(c => c is not null);

        internal static IContent Load(ContentReference contentLink)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) return null;
            var data = CommerceData.Current;
            var entry = data.Catalog.FirstOrDefault(e => e.Id == contentLink.ID);
            if (entry is not null) return EntryContentBase.FromData(entry);
            var media = data.Media.FirstOrDefault(m => m.Id == contentLink.ID);
            if (media is not null) return media.IsImage ? new ImageContent(media) : new MediaContent(media);
            var campaign = data.Campaigns.FirstOrDefault(c => c.Id == contentLink.ID);
            return campaign is null ? null : new SalesCampaign(campaign);
        }
    }

    public class UrlBuilder(string url)
    {
        private readonly string _path = url.Split('?')[0];

        public NameValueCollection QueryCollection { get; } = HttpUtility.ParseQueryString(url.Contains('?') ? url[(url.IndexOf('?') + 1)..] : string.Empty);

        public override string ToString() => QueryCollection.Count == 0 ? _path : _path + "?" + QueryCollection;
    }
}

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    public class CommerceMedia(ContentReference assetLink)
    {
        public ContentReference AssetLink { get; } = assetLink;
    }

    public interface IAssetContainer
    {
        IList<CommerceMedia> CommerceMediaCollection { get; }
    }

    public abstract class EntryContentBase : IContent, IAssetContainer
    {
        protected EntryContentBase(EntryData data)
        {
            Data = data;
            ContentLink = new ContentReference(data.Id);
            CommerceMediaCollection = data.Media.Select(m => new CommerceMedia(new ContentReference(m))).ToList();
        }

        internal EntryData Data { get; }
        public ContentReference ContentLink { get; }
        public string Name => Data.Name;
        public string Code => Data.Code;
        public string DisplayName => Data.Name;
        public IList<CommerceMedia> CommerceMediaCollection { get; }

        internal static EntryContentBase FromData(EntryData data) =>
            data.Type == "Product" ? new ProductContent(data) : new VariationContent(data);
    }

    public class ProductContent(EntryData data) : EntryContentBase(data);

    public class VariationContent(EntryData data) : EntryContentBase(data)
    {
        public decimal? MinQuantity => Data.MinQuantity;
        public decimal? MaxQuantity => Data.MaxQuantity;
    }
}

namespace EPiServer.Commerce.Catalog.Linking
{
    public abstract class Relation
    {
        public ContentReference Parent { get; init; }
        public ContentReference Child { get; init; }
    }

    public class ProductVariation : Relation;

    public interface IRelationRepository
    {
        IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation;
    }

    public class InMemoryRelationRepository : IRelationRepository
    {
        public IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation
        {
            var data = CommerceData.Current;
            var parent = data.Catalog.FirstOrDefault(e => e.Id == parentLink.ID);
            // Only ProductVariation relations are known to this stub: any other relation type
            // gives an empty list, whereas the platform's repository also returns the other
            // relation kinds it stores.
            if (parent is null || typeof(T) != typeof(ProductVariation)) return [];
            return data.Catalog
                .Where(e => e.Parent == parent.Code && e.Type == "Variation")
                .Select(e => (T)(Relation)new ProductVariation { Parent = parentLink, Child = new ContentReference(e.Id) })
                .ToList();
        }
    }
}

namespace Mediachase.Commerce.Catalog
{
    public enum CatalogContentType { Catalog, CatalogNode, CatalogEntry }

    public class CatalogKey(string catalogEntryCode)
    {
        public string CatalogEntryCode { get; } = catalogEntryCode;
    }

    /// <summary>Turns catalog codes into content references and back.</summary>
    public class ReferenceConverter
    {
        public virtual ContentReference GetContentLink(string code)
        {
            var entry = CommerceData.Current.FindEntry(code);
            return entry is null ? ContentReference.EmptyReference : new ContentReference(entry.Id);
        }

        public virtual IDictionary<ContentReference, string> GetCodes(IEnumerable<ContentReference> contentLinks, CatalogContentType contentType)
        {
            var result = new Dictionary<ContentReference, string>();
            foreach (var link in contentLinks)
            {
                var entry = CommerceData.Current.Catalog.FirstOrDefault(e => e.Id == link.ID);
                if (entry is not null && contentType == CatalogContentType.CatalogEntry) result[link] = entry.Code;
            }
            return result;
        }
    }
}

namespace EPiServer.Web
{
    public enum HostDefinitionType { Undefined, Edit, Primary }

    public enum ContextMode { Undefined, Default, Edit, Preview }

    public class HostDefinition
    {
        public string Name { get; init; }
        public Uri Url { get; init; }
        public CultureInfo Language { get; init; }
        public HostDefinitionType Type { get; init; }

        public bool IsWildcardHost() => Name == "*";
    }

    public class SiteDefinition
    {
        public string Name { get; init; }
        public Uri SiteUrl { get; init; }
        public IList<HostDefinition> Hosts { get; init; } = [];
    }

    public interface ISiteDefinitionRepository
    {
        IEnumerable<SiteDefinition> List();
    }

    public interface ISiteDefinitionResolver
    {
        SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard);
    }
}

namespace EPiServer.Web.Internal
{
    /// <summary>The one site of commerce-data.json, for every content item.</summary>
    public class InMemorySiteDefinitionRepository : ISiteDefinitionRepository, ISiteDefinitionResolver
    {
        public IEnumerable<SiteDefinition> List()
        {
            var site = CommerceData.Current.Site;
            yield return new SiteDefinition
            {
                Name = site.Name,
                SiteUrl = new Uri(site.SiteUrl),
                Hosts = site.Hosts.Select(h => new HostDefinition
                {
                    Name = h.Name,
                    Url = new Uri(h.Url),
                    Language = h.Language is null ? null : CultureInfo.GetCultureInfo(h.Language),
                    Type = h.Type
                }).ToList()
            };
        }

        /// <summary>
        /// Both arguments are ignored in this stub, which gives the one site for any content,
        /// unlike the platform's resolver, which works the site out from where the content lives.
        /// </summary>
        public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard) => List().First();
    }
}

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    /// <summary>Gives media their site-relative URL under /globalassets/.</summary>
    public class UrlResolver
    {
        /// <summary>
        /// Only media get a URL in this stub. Catalog entries and other content give an empty
        /// string, and the language and arguments are ignored, whereas the platform's resolver also
        /// routes catalog content.
        /// </summary>
        public virtual string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments) =>
            InMemoryContentLoader.Load(contentLink) is MediaContent media ? "/globalassets/" + Uri.EscapeDataString(media.Name) : string.Empty;
    }
}
