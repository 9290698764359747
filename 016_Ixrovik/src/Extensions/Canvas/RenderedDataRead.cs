using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

/// <summary>
/// What an expression host's question to its data source asks: the vocabulary the host names, the item, the
/// entities and the field keys.
/// </summary>
public sealed class RenderedDataRead
{
    /// <summary>
    /// Every argument is required. An empty list of entities or field keys is accepted.
    /// </summary>
    public RenderedDataRead(string vocabulary, ContentRef item, IReadOnlyList<RenderedDataEntity> entities, IReadOnlyList<string> fieldKeys)
    {
        Vocabulary = vocabulary ?? throw new System.ArgumentNullException(nameof(vocabulary));
        Item = item ?? throw new System.ArgumentNullException(nameof(item));
        Entities = entities ?? throw new System.ArgumentNullException(nameof(entities));
        FieldKeys = fieldKeys ?? throw new System.ArgumentNullException(nameof(fieldKeys));
    }

    public string Vocabulary { get; }

    public ContentRef Item { get; }

    public IReadOnlyList<RenderedDataEntity> Entities { get; }

    public IReadOnlyList<string> FieldKeys { get; }
}

/// <summary>One entity in the question, kind-tagged within the vocabulary.</summary>
public sealed class RenderedDataEntity
{
    public RenderedDataEntity(string kind, string key)
    {
        Kind = kind ?? throw new System.ArgumentNullException(nameof(kind));
        Key = key ?? throw new System.ArgumentNullException(nameof(key));
    }

    public string Kind { get; }

    public string Key { get; }
}

/// <summary>
/// The data source's answer, not yet translated: JSON on a success, or a refusal reason.
/// </summary>
public sealed class RenderedDataAnswer
{
    /// <summary>
    /// Exactly one of Json and Refusal is set; the two factories below enforce this.
    /// </summary>
    RenderedDataAnswer(string json, string refusal, string message)
    {
        Json = json;
        Refusal = refusal;
        Message = message;
    }

    public string Json { get; }

    /// <summary>Set when the data source could not answer.</summary>
    public string Refusal { get; }

    public string Message { get; }

    public static RenderedDataAnswer Of(string json) => new(json ?? throw new System.ArgumentNullException(nameof(json)), null, null);

    /// <summary>
    /// Message is optional and is only carried alongside a refusal.
    /// </summary>
    public static RenderedDataAnswer Refused(string refusal, string message = null) => new(null, refusal ?? throw new System.ArgumentNullException(nameof(refusal)), message);
}
