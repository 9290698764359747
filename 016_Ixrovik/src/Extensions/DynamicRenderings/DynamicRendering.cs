/*
 * String constants for the dynamic rendering kinds and for the message used when a store has no
 * dynamic renderings.
 */
namespace Ixrovik.Extensions.DynamicRenderings;

public static class DynamicRenderingKinds
{
    public const string Component = "component";
    public const string Theme = "theme";
}

public static class DynamicRenderingText
{
    public const string NotAvailable = "Dynamic renderings are not available for this content store.";
}
