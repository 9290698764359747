/*
 * Twenty-seven public reasons a rich-text value can be refused. Their values are implicit, so
 * inserting or reordering members renumbers the ones after; NotRichText is zero and the default.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

public enum UmbracoRichTextRefusalKind
{
    NotRichText,
    Malformed,
    UnknownElement,
    UnknownAttribute,
    ReservedAttribute,
    Misplaced,
    AttributeAngleBracket,
    DroppedByBrowser,
    NotByteExact,
    LinkCulture,
    LegacyIntegerLink,
    LinkWithoutType,
    LinkTypeMismatch,
    LocalLinkSuffix,
    LinkWithoutTarget,
    NestedLink,
    ReservedScheme,
    ForeignStore,
    UnknownReference,
    EditorQueryString,
    ForgedPlaceholder,
    PendingUpload,
    BlockWithoutData,
    DuplicateBlock,
    ClearsBlocks,
    UnreadableBlocks,
    ExecutableContent,
}
