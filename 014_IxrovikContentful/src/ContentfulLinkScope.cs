namespace Ixrovik.Contentful;

/// <summary>
/// The scope person links to Contentful accounts are kept under: one space environment, so an
/// account linked for one space never stands for a person in another.
/// </summary>
public static class ContentfulLinkScope
{
    /// <summary>The environment a blank one stands for.</summary>
    public const string DefaultEnvironment = "master";

    /// <summary>The scope of <paramref name="environment"/> in <paramref name="spaceId"/>.</summary>
    public static string Of(string spaceId, string? environment)
    {
        if (string.IsNullOrWhiteSpace(spaceId))
        {
            throw new ArgumentException("A space id is required.", nameof(spaceId));
        }

        return "contentful:" + spaceId.Trim() + "/" + NormalEnvironment(environment);
    }

    /// <summary>The environment as scopes and store ids name it: trimmed, and the default one when blank.</summary>
    public static string NormalEnvironment(string? environment) =>
        string.IsNullOrWhiteSpace(environment) ? DefaultEnvironment : environment.Trim();
}
