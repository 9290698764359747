/*
 * Five Umbraco APIs: token, management, package, delivery and media file; Token is the default.
 */
namespace Ixrovik.Umbraco.Http;

public enum UmbracoApi
{
    Token,
    Management,
    Package,
    Delivery,
    MediaFile,
}
