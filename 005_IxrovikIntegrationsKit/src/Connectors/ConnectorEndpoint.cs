namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>Where a connector is called, and the signing facts every call to it must carry.</summary>
/// <remarks>
/// The kit holds nothing about any one integration: the adapter supplies the root under the connector's scheme and
/// which scheme, while the credentials are this installation's facts, read at configuration (§23.1).
/// </remarks>
public sealed record ConnectorEndpoint
{
    /// <summary>The connector's configured address; paths below are relative to it and it must end with '/'.</summary>
    public required Uri BaseUri { get; init; }

    /// <summary>The connector's root under the scheme, starting and ending with '/'.</summary>
    public required string Root { get; init; }

    /// <summary>The token prefix and canonical line layout, agreed with the connector (§23.3).</summary>
    public required SignedRequestScheme Scheme { get; init; }

    /// <summary>The issued key id, sent on every request (§23.1).</summary>
    public required string KeyId { get; init; }

    /// <summary>The raw signing key; an empty one is refused by <see cref="Validate" />.</summary>
    public required byte[] Key { get; init; }

    /// <summary>The account the connector is held to (§20.1, §22), held at configuration.</summary>
    public required string Installation { get; init; }

    /// <summary>The integration's state-affecting line, signed and sent under the scheme's extra header (§23.8), or null for a scheme whose signature reaches none.</summary>
    public string? ExtraLine { get; init; }

    /// <summary>The most a message body may weigh, in bytes (default 16 MiB).</summary>
    public int MaxBodyBytes { get; init; } = 16 * 1024 * 1024;

    /// <summary>Checks the facts a call relies on before any of it is signed.</summary>
    /// <exception cref="ArgumentException">An address or root that does not end in '/', or a credential that is missing.</exception>
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(BaseUri);
        ArgumentNullException.ThrowIfNull(Scheme);
        // A base path without a trailing '/' would have its last segment dropped when the root is
        // combined with it.
        if (!BaseUri.IsAbsoluteUri || !BaseUri.AbsolutePath.EndsWith('/')) throw new ArgumentException("The connector's address is absolute and ends in '/'.", nameof(BaseUri));
        // The leading '/' is trimmed before joining, and the trailing one lets the endpoint append
        // directly.
        if (string.IsNullOrEmpty(Root) || Root[0] != '/' || Root[^1] != '/') throw new ArgumentException("The connector's root starts and ends with '/'.", nameof(Root));
        ArgumentException.ThrowIfNullOrWhiteSpace(KeyId);
        // Catches null and empty alike.
        if (Key is not { Length: > 0 }) throw new ArgumentException("A signing key has bytes.", nameof(Key));
        ArgumentException.ThrowIfNullOrWhiteSpace(Installation);
        // Both mismatches are refused: a scheme with an extra line needs one named, and a scheme
        // without it must have none.
        if (Scheme.HasExtraLine == (ExtraLine is null)) throw new ArgumentException(Scheme.HasExtraLine ? $"The scheme {Scheme.Label} signs an extra line ({Scheme.ExtraLineHeader}): the endpoint names it." : $"The scheme {Scheme.Label} signs no extra line.", nameof(ExtraLine));
        // Zero is refused as well as negative values, so every body bound allows at least one
        // byte.
        if (MaxBodyBytes <= 0) throw new ArgumentOutOfRangeException(nameof(MaxBodyBytes));
    }
}
