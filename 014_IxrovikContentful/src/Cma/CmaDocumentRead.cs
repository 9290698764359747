namespace Ixrovik.Contentful.Cma;

/// <summary>One space document read. The collection and resource id are a closed typed
/// shape — never a caller-extensible URL path.</summary>
public sealed class CmaDocumentRead
{
    public CmaDocumentRead(string? collection, string? id,
        IReadOnlyList<KeyValuePair<string, string>>? parameters, CmaOperation operation)
    {
        // An id needs a collection, because the space document itself has no id.
        if (collection is null && id is not null)
        {
            throw new ArgumentException("The space document has no resource id.", nameof(id));
        }

        // The ordinal match is case-sensitive: "Entries" is rejected.
        if (collection is not null
            && !Collections.Contains(collection, StringComparer.Ordinal))
        {
            throw new ArgumentOutOfRangeException(nameof(collection), collection,
                "Not a CMA environment collection.");
        }

        // A null id is allowed and means the whole collection; only an empty or whitespace id
        // fails.
        if (id is not null && string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A resource id must not be blank.", nameof(id));
        }

        Collection = collection;
        Id = id;
        // A null parameter list becomes empty, so QueryString and ToString never see null.
        Parameters = parameters ?? [];
        Operation = operation;
    }

    /// <summary>The fixed environment collection; <see langword="null"/> reads the space
    /// document itself.</summary>
    public string? Collection { get; }

    public string? Id { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Parameters { get; }
    public CmaOperation Operation { get; }

    /// <summary>
    /// Keys and values are each escaped, and pair order is kept; for example ("limit","10") gives
    /// "limit=10".
    /// </summary>
    public string QueryString()
        => string.Join("&", Parameters.Select(pair => Uri.EscapeDataString(pair.Key)
            + "=" + Uri.EscapeDataString(pair.Value)));

    /// <summary>
    /// This produces "space", "entries" or "entries/abc", followed by "?query" only when parameters
    /// exist.
    /// </summary>
    public override string ToString()
        => (Collection is null ? "space" : Collection + (Id is null ? string.Empty : "/" + Id))
            + (Parameters.Count == 0 ? string.Empty : "?" + QueryString());

    /// <summary>The environment collections the typed read may name.</summary>
    public static readonly IReadOnlyList<string> Collections =
        ["entries", "assets", "content_types", "locales", "editor_interfaces"];
}
