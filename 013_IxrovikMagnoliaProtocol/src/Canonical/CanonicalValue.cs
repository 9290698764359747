namespace Ixrovik.Magnolia.Protocol.Canonical;

using System;

/// <summary>
/// The canonical materialisation of a property value.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Text"/> carries the canonical text form: the complete value for the many
/// property types whose values fit as text, and the metadata-or-null form for <c>Binary</c>
/// and <c>Decimal</c>. <paramref name="Bytes"/> carries the byte content of a <c>Binary</c>
/// value, which a Magnolia image tree interleaves with its nodes in the single
/// <c>body/entities.ndjson</c> file because the format ships no addressable per-node blob
/// store; <c>null</c> for a value that fits as text or whose content was not materialised.
/// <paramref name="ContentIdentity"/> carries the backend's own content identity for such a
/// value as the backend can supply one cheaply before the bytes cross the wire, a JCR
/// backend supplying <c>jcr:data</c>'s <c>getContentIdentity()</c> as the S3 ETag; a backend
/// or build with no cheap source uses the SHA-256 of <paramref name="Bytes"/> instead, and
/// <c>null</c> for a <c>Decimal</c> value or a value carrying no bytes. See
/// protocol/CANONICAL.md.
/// </para>
/// </remarks>
/// <param name="Text">The canonical text form of the value, or <c>null</c> for a metadata-or-null value.</param>
/// <param name="Bytes">The materialised content bytes of a <c>Binary</c> value, or <c>null</c>.</param>
/// <param name="ContentIdentity">The backend-supplied content identity of a <c>Binary</c> value, or <c>null</c>.</param>
public sealed record CanonicalValue(string? Text, byte[]? Bytes = null, string? ContentIdentity = null)
{
    /// <summary>
    /// Builds a textual value with no materialised bytes and no content identity.
    /// </summary>
    /// <param name="text">The canonical text form of the value.</param>
    /// <returns>A textual <see cref="CanonicalValue"/>.</returns>
    public static CanonicalValue Of(string text) =>
        new(text ?? throw new ArgumentNullException(nameof(text)));
}
