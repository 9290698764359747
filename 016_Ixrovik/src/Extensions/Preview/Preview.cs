namespace Ixrovik.Extensions.Preview;

/// <summary>One credential slot the preview host fills on a request.</summary>
public sealed class PersonPreviewCredentialSlot
{
    /// <summary>Creates one credential slot.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="name"/> is blank.</exception>
    public PersonPreviewCredentialSlot(PersonPreviewCredentialKind kind, string name, string? scheme = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A slot name is required.", nameof(name));
        }

        Kind = kind;
        // The name is trimmed after the blank check, so a name of only spaces is refused rather
        // than stored empty.
        Name = name.Trim();
        Scheme = string.IsNullOrWhiteSpace(scheme) ? null : scheme.Trim();
    }

    /// <summary>Whether the credential rides a header or a query string.</summary>
    public PersonPreviewCredentialKind Kind { get; }

    /// <summary>The header's name or the query parameter's name.</summary>
    public string Name { get; }

    /// <summary>The header scheme a value wears, e.g. <c>Bearer</c>; <see langword="null"/> for a bare value.</summary>
    public string? Scheme { get; }

    /// <summary>
    /// The <c>Authorization</c> header slot with the <c>Bearer</c> scheme.
    /// </summary>
    public static PersonPreviewCredentialSlot BearerAuthorization()
    {
        // This builds a fresh slot on every call rather than sharing one instance.
        return new PersonPreviewCredentialSlot(PersonPreviewCredentialKind.Header, "Authorization", "Bearer");
    }
}

/// <summary>One navigational read a person asked the preview host to make through the vendor seam.</summary>
/// <remarks>
/// The host forwards only <see cref="AllowedHeaders"/> and never forwards cookies. An absent <see cref="Headers"/>
/// dictionary reads as none.
/// </remarks>
public sealed class PersonPreviewRead
{
    /// <summary>Creates one preview read, normalizing an absent method, path, query, or body rather than refusing it.</summary>
    public PersonPreviewRead(string method, string vendorPath, string query, byte[]? body, string? contentType, IReadOnlyDictionary<string, string>? headers)
    {
        // A blank method defaults to GET; any other method is upper-cased with the invariant
        // culture, so "get" becomes "GET".
        Method = string.IsNullOrWhiteSpace(method) ? "GET" : method.ToUpperInvariant();
        // Only a null or empty path defaults to "/". A whitespace path is kept as it is.
        VendorPath = string.IsNullOrEmpty(vendorPath) ? "/" : vendorPath;
        Query = query ?? string.Empty;
        Body = body ?? Array.Empty<byte>();
        ContentType = string.IsNullOrWhiteSpace(contentType) ? null : contentType;
        // The empty default uses a case-insensitive comparer, but headers passed in keep whatever
        // comparer the caller gave them.
        Headers = headers ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The read's verb, upper-cased; <c>GET</c> when none stated.</summary>
    public string Method { get; }

    /// <summary>The vendor-relative path, <c>/</c> when none stated.</summary>
    public string VendorPath { get; }

    /// <summary>The vendor-relative query string without its leading <c>?</c>; empty when none stated.</summary>
    public string Query { get; }

    /// <summary>The request body bytes; empty when none.</summary>
    public byte[] Body { get; }

    /// <summary>The body's content type, or <see langword="null"/>.</summary>
    public string? ContentType { get; }

    /// <summary>The request's headers; empty when none.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>The header names the host forwards from a person's read — <c>Accept</c> and <c>Accept-Language</c> and nothing else.</summary>
    public static readonly IReadOnlyList<string> AllowedHeaders = new[] { "Accept", "Accept-Language" };
}
