using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Codecs;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// One block property of a page in one culture, decoded: its block value as edits change it
/// in place, the raw text it was stored as, and whether an edit has changed it since.
/// </summary>
internal sealed class UmbracoCompositionProperty
{
    public UmbracoCompositionProperty(UmbracoPropertyInfo property, string? culture, string editorAlias,
        UmbracoBlockConfiguration? configuration, JsonObject value, string? storedRaw, bool isRichText, bool stored)
    {
        Property = property;
        Culture = culture;
        EditorAlias = editorAlias;
        Configuration = configuration;
        Value = value;
        StoredRaw = storedRaw;
        IsRichText = isRichText;
        Stored = stored;
    }

    /// <summary>The property as the page's type declares it.</summary>
    public UmbracoPropertyInfo Property { get; }

    public string Alias => Property.Alias;

    public Guid DataTypeId => Property.DataTypeId;

    /// <summary>The culture the value is kept in; null for an invariant property.</summary>
    public string? Culture { get; }

    public string EditorAlias { get; }

    /// <summary>The block types the property takes; null for a rich text property.</summary>
    public UmbracoBlockConfiguration? Configuration { get; }

    /// <summary>The block value, edited in place.</summary>
    public JsonObject Value { get; }

    /// <summary>The value's text as it was read, null when the page stored none.</summary>
    public string? StoredRaw { get; private set; }

    /// <summary>Whether the property's blocks come from a rich text value (read only).</summary>
    public bool IsRichText { get; }

    /// <summary>Whether the page stored a value for the property.</summary>
    public bool Stored { get; private set; }

    /// <summary>Whether an edit changed the value since it was read.</summary>
    public bool Changed { get; set; }

    /// <summary>
    /// Takes over what a property decoded before it knew: the value as first stored and the fact
    /// that an edit changed it, so a rebuilt page still tells its changes from the stored state.
    /// </summary>
    public void Restate(UmbracoCompositionProperty before)
    {
        StoredRaw = before.StoredRaw;
        Stored = before.Stored;
        Changed = before.Changed;
    }
}
