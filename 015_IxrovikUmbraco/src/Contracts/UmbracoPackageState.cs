/*
 * Three package states; Ready is zero, so an unset value reads as Ready.
 */
namespace Ixrovik.Umbraco.Contracts;

public enum UmbracoPackageState
{
    Ready,
    Missing,
    JournalOff,
}
