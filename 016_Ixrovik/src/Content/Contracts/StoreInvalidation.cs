using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// A store-wide invalidation for an out-of-band publish (primitives §2c; lessons §5f).
///
/// <para><see cref="Key"/> gives the publish event an identity that rides in the
/// document, so the CMS can read it back.</para>
/// </summary>
public sealed class StoreInvalidation
{
    /// <summary>
    /// <paramref name="key"/> generated fresh when unset.
    /// </summary>
    public StoreInvalidation(StoreInvalidationReason reason, string? key = null, string? detail = null)
    {
        if (!Enum.IsDefined(reason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        Reason = reason;
        // A blank key gets a fresh 32-hex-digit GUID, so two unkeyed invalidations never share an
        // identity; a given key is trimmed.
        Key = string.IsNullOrWhiteSpace(key) ? Guid.NewGuid().ToString("N") : key.Trim();
        // Blank detail becomes null so the bridge logs nothing rather than whitespace.
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
    }

    public StoreInvalidationReason Reason { get; }

    /// <summary>
    /// The publish event's identity — what <see cref="IMutableContentStore.SignalNeedsRepublish"/>
    /// rides in the document, for the bridge to read back to its trigger.
    /// </summary>
    public string Key { get; }

    /// <summary>Free-form detail the bridge may log; null when none was given.</summary>
    public string? Detail { get; }
}
