using Ixrovik.Integrations.Kit.Contracts;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The statements Lanlerio registers for the store a mount's service offers – access to Umbraco,
/// never permission to change it.
/// </summary>
internal sealed class UmbracoStoreStatement : IUmbracoHierarchyReadStatement, IUmbracoLocalesStatement, IUmbracoLayoutReadStatement
{
    /// <summary>
    /// The private constructor keeps Instance the only value, so every registration shares one
    /// statement object.
    /// </summary>
    private UmbracoStoreStatement() { }
    public static UmbracoStoreStatement Instance { get; } = new();
}
