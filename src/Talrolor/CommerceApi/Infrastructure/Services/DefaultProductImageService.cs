/*
 * Turns a catalog entry's media into image links. Media references are loaded lazily, and only
 * those that load as images are kept. Each image becomes a URL with a fixed width query, made
 * absolute against the owning site's URL when the options ask for it. The primary image is the
 * first such image, with a second attempt through the product view of the same content.
 */
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Talrolor.CommerceApi.Configuration.Models;
using Microsoft.Extensions.Options;

namespace Talrolor.CommerceApi.Infrastructure.Services;

public class DefaultProductImageService : IProductImageService
{
    private IOptions<TalrolorCommerceApiOptions> _options;
    private ISiteDefinitionResolver _siteDefinitionResolver;
    private IContentLoader _contentLoader;
    private UrlResolver _urlResolver;

    public DefaultProductImageService(
        IOptions<TalrolorCommerceApiOptions> options,
        ISiteDefinitionResolver siteDefinitionResolver,
        IContentLoader contentLoader,
        UrlResolver urlResolver)
    {
        _options = options;
        _siteDefinitionResolver = siteDefinitionResolver;
        _contentLoader = contentLoader;
        _urlResolver = urlResolver;
    }

    public virtual IEnumerable<string> GetImages(EntryContentBase assetContainer)
    {
        foreach (IContentImage image in GetImageAssets(assetContainer))
        {
            yield return BuildImageUrl(image);
        }
    }

    public virtual string GetPrimaryImage(EntryContentBase assetContainer)
    {
        IContentImage? image = GetImageAssets(assetContainer).FirstOrDefault();
        // The retry runs only when the entry has no image and the content at the same link loads
        // as a ProductContent. Otherwise a null image reaches BuildImageUrl and becomes an empty
        // string.
        if (image is null && _contentLoader.TryGet(assetContainer.ContentLink, out ProductContent productContent))
        {
            image = GetImageAssets(productContent).FirstOrDefault();
        }

        return BuildImageUrl(image);
    }

    protected virtual IEnumerable<IContentImage> GetImageAssets(IAssetContainer? assetContainer)
    {
        foreach (var media in assetContainer?.CommerceMediaCollection ?? [])
        {
            // Media that fail to load, or that are not images, are skipped, so the result can be
            // shorter than the media collection.
            if (_contentLoader.TryGet(media.AssetLink, out IContentImage? image) && image is not null)
            {
                yield return image;
            }
        }
    }

    protected virtual string BuildImageUrl(IContentImage? image)
    {
        if (image is null) return string.Empty;

        UrlBuilder imageUrlBuilder = new(_urlResolver.GetUrl(image.ContentLink, null, new VirtualPathArguments { ContextMode = ContextMode.Default }));
        // Every link carries width=150, whatever the caller needs.
        imageUrlBuilder.QueryCollection.Add("width", "150");
        // Cannot change the site url to site with a different url
        if (_options.Value.CreateAbsoluteUrls)
        {
            return new Uri(_siteDefinitionResolver.GetByContent(image.ContentLink, true).SiteUrl, imageUrlBuilder.ToString()).ToString();
        }

        return imageUrlBuilder.ToString();
    }
}
