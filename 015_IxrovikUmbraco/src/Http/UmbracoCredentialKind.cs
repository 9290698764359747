/*
 * Credential kinds that an access token source reports through its Kind property; None is the
 * default.
 */
namespace Ixrovik.Umbraco.Http;

public enum UmbracoCredentialKind
{
    None,
    Service,
    Person,
    DeliveryKey,
}
