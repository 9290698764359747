/*
 * Four states of a person's link; an unset value reads as Linked, the zero member.
 */
namespace Ixrovik.Umbraco.Contracts;

public enum UmbracoPersonLinkState
{
    Linked,
    NotLinked,
    Broken,
    Unavailable,
}
