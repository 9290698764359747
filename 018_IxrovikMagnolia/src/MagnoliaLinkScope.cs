namespace Ixrovik.Magnolia;

/// <summary>
/// Builds the opaque scope under which a person's link to a Magnolia account is kept. One
/// installation stands for one Magnolia instance the connector answers for, so the scope is
/// <c>installation:</c> followed by that installation's identity; a second installation gets a
/// second scope and neither answers for the other's accounts.
/// </summary>
public static class MagnoliaLinkScope
{
    private const string Prefix = "installation:";

    /// <summary>Returns the scope that describes <paramref name="installation"/>.</summary>
    public static string Of(Guid installation)
    {
        // The empty Guid is refused: every installation would then share one scope.
        if (installation == Guid.Empty)
        {
            throw new ArgumentException("An installation's identity is required.", nameof(installation));
        }

        return Prefix + installation.ToString("D");
    }
}
