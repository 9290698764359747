using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// Opaque version selector: a lookup request, a store-issued exact answer, or the one
/// explicit unversioned selector some storage models honestly have.
/// </summary>
public sealed class VersionSelector : IEquatable<VersionSelector>
{
    /// <summary>The reserved token that asks <i>current version</i>.</summary>
    public const string MovingToken = "current";

    /// <summary>
    /// The reserved token of the <see cref="Unversioned"/> selector, which a store
    /// without version history gives its exact results and write touches (ADR-0029).
    /// </summary>
    public const string UnversionedToken = "unversioned";

    private VersionSelector(string value, bool isMoving, bool isUnversioned)
    {
        // Only the factories call this, so at most one of isMoving and isUnversioned is ever true.
        Value = value;
        IsMoving = isMoving;
        IsUnversioned = isUnversioned;
    }

    /// <summary>
    /// Wraps a store-issued exact token. Exact and moving selectors have different
    /// contracts and must not be interchangeable strings.
    ///
    /// <para><b>Rejects the reserved <see cref="MovingToken"/> and
    /// <see cref="UnversionedToken"/> values</b> (ADR-0029): no exact wrapping may hand
    /// back a selector that quietly means something else. Use <see cref="Current"/> or
    /// <see cref="Unversioned"/> for those.</para>
    /// </summary>
    public static VersionSelector Exact(string value)
    {
        ContentArguments.Required(value, nameof(value));
        // Compared ignoring case, so "Current" or "UNVERSIONED" cannot slip in as exact tokens
        // either.
        if (string.Equals(value, MovingToken, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "The moving selector is a lookup request, never an exact answer; "
                    + "use VersionSelector.Current.",
                nameof(value));
        if (string.Equals(value, UnversionedToken, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "A store without version history has one selector; use VersionSelector.Unversioned.",
                nameof(value));
        // Any other non-blank string is taken as a store-issued exact token without further
        // checks.
        return new VersionSelector(value, isMoving: false, isUnversioned: false);
    }

    /// <summary>The token: the reserved moving value, the unversioned value, or a store-issued exact value.</summary>
    public string Value { get; }

    /// <summary>True only for the moving selector, a lookup request rather than an exact version.</summary>
    public bool IsMoving { get; }

    /// <summary>
    /// True for a store's explicit unversioned answer. Unversioned never means latest.
    /// </summary>
    public bool IsUnversioned { get; }

    /// <summary>The moving selector, which asks for the latest version.</summary>
    public static VersionSelector Current { get; } =
        new(MovingToken, isMoving: true, isUnversioned: false);

    /// <summary>The distinct exact selector for a store without version history.</summary>
    public static VersionSelector Unversioned { get; } =
        new(UnversionedToken, isMoving: false, isUnversioned: true);

    /// <summary>
    /// Value is compared ordinally; the reserved tokens cannot be wrapped by Exact, so equal values
    /// imply the same kind.
    /// </summary>
    public bool Equals(VersionSelector? other) =>
        other is not null
            && IsMoving == other.IsMoving
            && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is VersionSelector s && Equals(s);

    /// <summary>
    /// Combines the ordinal hash with IsMoving, so equal selectors hash alike as Equals requires.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value) * 397 ^ IsMoving.GetHashCode();

    public override string ToString() => Value;
}
