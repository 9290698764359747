using Ixrovik.Content;

namespace Ixrovik.Providers;

/// <summary>
/// What counts as an exact version coordinate of a store. A store whose Versions capability is None is unversioned:
/// 0 is its only version. A versioned store numbers its versions from 1, so 0 is not a version there.
/// </summary>
public static class ContentStoreVersioning
{
    /// <summary>Whether the store declares no versions (its Versions capability is None).</summary>
    public static bool IsUnversioned(ContentCapabilitySet capabilities)
    {
        if (capabilities == null)
            throw new ArgumentNullException(nameof(capabilities));
        return capabilities.Versions == CapabilitySupport.None;
    }

    /// <summary>Whether a coordinate names one exact language and one exact version of its store.</summary>
    public static bool IsExactVersion(ContentEditCoordinate coordinate, bool unversionedStore)
    {
        if (coordinate == null || string.IsNullOrWhiteSpace(coordinate.Locale))
            return false;
        return unversionedStore ? coordinate.Version == 0 : coordinate.Version > 0;
    }

    /// <summary>The rule <see cref="IsExactVersion"/> checks, worded for the named coordinate.</summary>
    public static string ExactVersionRule(bool unversionedStore, string subject)
        => unversionedStore
            ? "The " + subject + " must name one exact language and version 0 of an unversioned store."
            : "The " + subject + " must name one exact language and a version of 1 or more.";

    /// <summary>The version a newly created item gets: 0 in an unversioned store, else its first version, 1.</summary>
    public static int CreatedVersion(bool unversionedStore) => unversionedStore ? 0 : 1;
}
