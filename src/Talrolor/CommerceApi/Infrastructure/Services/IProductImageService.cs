/*
 * Returns an entry's images as strings, either all of them or only the primary one.
 */
using System.Collections.Generic;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.ServiceLocation;

namespace Talrolor.CommerceApi.Infrastructure.Services
{
    public interface IProductImageService
    {
        IEnumerable<string> GetImages(EntryContentBase assetContainer);
        string GetPrimaryImage(EntryContentBase assetContainer);
    }
}
