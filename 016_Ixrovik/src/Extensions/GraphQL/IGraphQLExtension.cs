using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.GraphQL;

/// <summary>
/// What asking one endpoint produced.
/// </summary>
public sealed class GraphQLAnswer
{
    public GraphQLAnswer(int status, string body, string? refusal = null)
    {
        // Accepts only 100 to 599, the same range as the preview answer.
        if (status is < 100 or > 599) throw new ArgumentOutOfRangeException(nameof(status));
        // Even a refusal carries a body; Refused builds one so that this rule always holds.
        if (string.IsNullOrWhiteSpace(body)) throw new ArgumentException("An answer carries the API's envelope.", nameof(body));
        Status = status;
        Body = body;
        Refusal = string.IsNullOrWhiteSpace(refusal) ? null : refusal.Trim();
    }

    /// <summary>The HTTP status of the answer.</summary>
    public int Status { get; }

    /// <summary>Exactly as the API answered.</summary>
    public string Body { get; }

    /// <summary>Why nothing was asked at all; null where the endpoint was asked.</summary>
    public string? Refusal { get; }

    /// <summary>An answer in the protocol's own envelope shape, so a caller need not distinguish "declined" from "asked and failed".</summary>
    public static GraphQLAnswer Refused(int status, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A refusal says why.", nameof(reason));
        // The reason is encoded, never spliced, so for example a reason a"b gives
        // {"errors":[{"message":"a\"b"}]}.
        return new GraphQLAnswer(status, "{\"errors\":[{\"message\":" + JsonString(reason.Trim()) + "}]}", reason);
    }

    /// <summary>Encodes a value rather than splicing it, escaping control characters, angle brackets and ampersands so the result is safe in markup too.</summary>
    private static string JsonString(string value)
    {
        // Two more than the input length makes room for the surrounding quotes; escapes grow the
        // buffer as needed.
        System.Text.StringBuilder result = new(value.Length + 2);
        result.Append('"');
        foreach (char character in value)
        {
            switch (character)
            {
                case '"': result.Append("\\\""); break;
                case '\\': result.Append("\\\\"); break;
                case '\n': result.Append("\\n"); break;
                case '\r': result.Append("\\r"); break;
                case '\t': result.Append("\\t"); break;
                case < ' ' or '<' or '>' or '&': result.Append("\\u").Append(((int)character).ToString("x4")); break;
                default: result.Append(character); break;
            }
        }

        return result.Append('"').ToString();
    }
}

/// <summary>
/// One GraphQL endpoint a store declares, either open or refused.
/// </summary>
public sealed class GraphQLEndpoint
{
    /// <summary>
    /// Name, address, locale and credential are checked for both factories; only the query or the
    /// refusal differs.
    /// </summary>
    private GraphQLEndpoint(string name, string address, string locale, bool drafts, string credential, string? baseItemQuery, string? refusal)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("An endpoint is named by its store.", nameof(name));
        if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("An endpoint states its address.", nameof(address));
        if (string.IsNullOrWhiteSpace(locale)) throw new ArgumentException("An endpoint states the locale it is asked in.", nameof(locale));
        if (string.IsNullOrWhiteSpace(credential)) throw new ArgumentException("An endpoint states whose credential its queries run with.", nameof(credential));
        Name = name.Trim();
        Address = address.Trim();
        Locale = locale.Trim();
        Drafts = drafts;
        Credential = credential.Trim();
        BaseItemQuery = baseItemQuery;
        Refusal = refusal;
    }

    public static GraphQLEndpoint Open(string name, string address, string locale, bool drafts, string credential, string baseItemQuery)
    {
        // An open endpoint must state its base item query, so BaseItemQuery is null only on a
        // refused endpoint.
        if (string.IsNullOrWhiteSpace(baseItemQuery)) throw new ArgumentException("An open endpoint states the query that reads its base item.", nameof(baseItemQuery));
        return new GraphQLEndpoint(name, address, locale, drafts, credential, baseItemQuery, null);
    }

    public static GraphQLEndpoint Refused(string name, string address, string locale, bool drafts, string credential, string refusal)
    {
        if (string.IsNullOrWhiteSpace(refusal)) throw new ArgumentException("A refusal says why.", nameof(refusal));
        // A refused endpoint keeps its address and credential so that it can still be listed in
        // full.
        return new GraphQLEndpoint(name, address, locale, drafts, credential, null, refusal.Trim());
    }

    /// <summary>The store's own name for it.</summary>
    public string Name { get; }

    /// <summary>Where it is asked.</summary>
    public string Address { get; }

    /// <summary>The locale it is asked in.</summary>
    public string Locale { get; }

    /// <summary>Whether drafts are asked for rather than published content.</summary>
    public bool Drafts { get; }

    /// <summary>Names whose credential its queries run with.</summary>
    public string Credential { get; }

    /// <summary>
    /// The query that reads the endpoint's base item; null where the endpoint is refused.
    /// </summary>
    public string? BaseItemQuery { get; }

    /// <summary>Why this endpoint will never be asked anything; null where it is open.</summary>
    public string? Refusal { get; }
}
