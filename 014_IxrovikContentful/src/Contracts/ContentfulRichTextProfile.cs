using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Mapping.RichText;
using Ixrovik.Extensions.RichText;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

// This build's opinion about which toolbar one of its rich text fields may
// use. The field and its entry come from the pilot's copy of the entries,
// asked only after the read gate admits the reader.
public sealed class ContentfulRichTextProfile : IRichTextProfileExtension
{
    private readonly IContentfulPilotEntries _entries;
    private readonly IContentAccess _access;

    public ContentfulRichTextProfile(IContentfulPilotEntries entries, IContentAccess access)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public RichTextToolbarProfile? ProfileOf(ContentRef? source, Guid field)
    {
        // Only fields of this pilot's store are answered; an empty field id never matches.
        if (source is null || field == Guid.Empty || !StringComparer.Ordinal.Equals(source.StoreId, _entries.StoreId))
            return null;
        var entry = _entries.Find(source.ItemId);
        // The read gate is asked only once the entry is found; an unknown entry and a refused
        // reader both give null.
        if (entry is null || !_access.MayRead(source, null))
            return null;
        var contentType = entry.ContentType;
        // A field is matched by the id derived from the content type id and the field id, the same
        // derivation used for template fields.
        var rich = contentType.Fields.FirstOrDefault(candidate =>
            ContentfulIds.TemplateField(contentType.Sys.Id, candidate.Id) == field);
        // A matching field that is not rich text gets no toolbar.
        return rich?.Type == "RichText" ? RichTextFieldToolbar.For(rich) : null;
    }
}
