/*
 * Two public attribution kinds: the service credential, or a linked person.
 */
namespace Ixrovik.Umbraco.Contracts;

public enum UmbracoAttribution
{
    ServiceCredential,
    LinkedPerson,
}
