using System;
using System.Collections.Generic;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// The assembly's change adapters for one store, as one unit.
/// </summary>
/// <remarks>
/// **Every adapter, or none.** A mount without the package answers
/// nothing; a mount with it gets the subscription, inbound changes,
/// outside-change details and the shown-items check together.
/// </remarks>
internal static class UmbracoChangeExtensions
{
    /// <summary>
    /// The adapters the mount supports, or none when it does not
    /// participate.
    /// </summary>
    public static IReadOnlyList<object> For(UmbracoMount mount)
    {
        // Checked before the package flag is read, so a null mount throws instead of giving an
        // empty list.
        ArgumentNullException.ThrowIfNull(mount);
        // All four adapters are created together or none, keeping the subscription and the checks
        // that depend on it consistent.
        return mount.Reads.PackagePresent
            ? new object[]
            {
                new UmbracoChangeSubscription(mount),
                new UmbracoInboundChanges(mount),
                new UmbracoOutsideChangeDetails(mount),
                new UmbracoShownItemsCheck(mount),
            }
            : Array.Empty<object>();
    }
}
