namespace Ixrovik.Contentful.Preview;

/// <summary>How one field of a content type is served in a preview: its id and whether it is localized, omitted or deleted.</summary>
internal sealed record ContentfulPreviewField(string Id, bool Localized, bool Omitted, bool Deleted);
