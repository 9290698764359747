namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco publishing statement; every statement says the same, so one instance is shared.
/// </summary>
internal sealed class UmbracoPublishingStatement : IUmbracoPublishingStatement
{
    /// <summary>
    /// The private constructor leaves Instance as the only instance.
    /// </summary>
    private UmbracoPublishingStatement()
    {
    }

    /// <summary>The shared instance, since every statement says the same.</summary>
    public static UmbracoPublishingStatement Instance { get; } = new();
}
