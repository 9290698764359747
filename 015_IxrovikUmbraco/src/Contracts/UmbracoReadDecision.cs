/*
 * Three read decisions; Unknown is zero, so an unset decision reads as Unknown.
 */
namespace Ixrovik.Umbraco.Contracts;

internal enum UmbracoReadDecision
{
    Unknown,
    Readable,
    Refused,
}
