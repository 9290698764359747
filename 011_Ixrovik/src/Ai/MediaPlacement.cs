/*
 * Media placement choices: None (zero, the default), Folder or Store.
 */
namespace Ixrovik.Ai;

public enum MediaPlacement
{
    None = 0,
    Folder = 1,
    Store = 2
}
