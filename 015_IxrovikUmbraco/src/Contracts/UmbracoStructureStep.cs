/*
 * Five structure steps: trash, restore, move, place and rename, with Trash as the default.
 */
namespace Ixrovik.Umbraco.Contracts;

internal enum UmbracoStructureStep
{
    Trash,
    Restore,
    Move,
    Place,
    Rename,
}
