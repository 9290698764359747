/*
 * Names the two layout kinds, shared and final, that the layout readers and writers select.
 */
namespace Ixrovik.Content.Layout.Model;

public enum LayoutKind
{
    Shared,
    Final
}
