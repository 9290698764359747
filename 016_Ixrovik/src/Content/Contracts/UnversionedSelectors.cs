namespace Ixrovik.Content.Contracts;

/// <summary>
/// The one and only place <see cref="VersionSelector"/> values are minted at a
/// STORE boundary (ADR-0029).
///
/// <para><b>This class is the sole authorised site</b> that reads a store's
/// version-number column. Everywhere else only CONSUMES selectors — and a
/// caller holding a moving selector that wants an exact one re-derives it from
/// the receipt a write returned, never by minting here (primitives §2c).</para>
/// </summary>
public static class UnversionedSelectors
{
    /// <summary>
    /// The selector a store without real version history gives exact reads and
    /// confirmed write touches. The persisted number is storage bookkeeping; it does not request
    /// a schema version or a compare operation.
    /// </summary>
    public static VersionSelector ForPersistedVersion(int persistedVersion) =>
        VersionSelector.Unversioned;

    /// <summary>
    /// The stored number an exact, unversioned selector names: 0.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="selector"/> is a moving request (it names NO coordinate), or a
    /// selector this store did not issue.
    /// </exception>
    public static int PersistedVersionOf(VersionSelector selector)
    {
        // The parameter is ignored: every persisted number maps to the same Unversioned selector.
        if (selector is null)
            throw new ArgumentNullException(nameof(selector));
        // Only the Unversioned selector maps back, always to 0, so a round trip loses the original
        // number.
        if (selector.IsUnversioned)
            return 0;
        // The moving selector gets its own message since it names no stored version at all.
        throw new ArgumentException(
            selector.IsMoving
                ? "A moving selector is a lookup request; it names no stored version."
                : "The selector was not issued by this store: " + selector.Value,
            nameof(selector));
    }
}
