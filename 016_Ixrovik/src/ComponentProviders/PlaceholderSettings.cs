/*
 * Carries a placeholder's editing settings. The nullable members (ids, component limit, shared
 * flag, origin) leave a value unset rather than defaulting it.
 */
using Ixrovik.Content;
using System;

namespace Ixrovik.ComponentProviders;

public class PlaceholderSettings
{
    public bool IsEditable { get; set; }

    public ContentItemReference PlaceholderSettingsItem { get; set; }

    public Guid? ReferenceFieldItemId { get; set; }

    public Guid? ReferenceFieldId { get; set; }

    public int? MaxComponents { get; set; }

    public bool? IsShared { get; set; }

    public Ixrovik.Content.Contracts.FieldValueOrigin? Origin { get; set; }

    public string OriginLocale { get; set; }
}
