using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Codecs;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// One editable field of a Magnolia resource as the Magnolia connector reports
/// it: its name, kind, flags, label, ordering, and the link, file, part, and
/// structure facts its codecs need. A field that is shown but not edited says
/// why (<see cref="ReadOnlyReason"/>, <see cref="ValueReason"/>).
/// </summary>
/// <param name="Name">The field name as Magnolia declares it.</param>
/// <param name="ConnectorKind">The Magnolia connector's kind (<see cref="MagnoliaFieldKinds"/>): <c>text</c>, <c>multilineText</c>, <c>richText</c>, <c>boolean</c>, <c>number</c>, <c>date</c>, <c>dateTime</c>, <c>reference</c>, <c>referenceList</c>, <c>image</c>, <c>textList</c>, <c>attachment</c>, or another kind that is not edited.</param>
/// <param name="InPart">True for a field inside a part of a composite field: it is saved under its own name (see <see cref="PropertyIn"/>).</param>
/// <param name="InPartReason">The reason a part field is read-only, shown with the field — null when there is none.</param>
/// <param name="Structured">A composite field's structure; null when the field is not composite.</param>
/// <param name="AssetFile">True for an asset's file-bearing field, whose file is changed in the Media Browser rather than by saving the form.</param>
/// <param name="FromProperty">True when the field comes from a stored property rather than from a form's field declaration.</param>
internal sealed record MagnoliaFieldDefinition(
	string Name,
	string ConnectorKind,
	bool Localized,
	bool Required,
	bool ReadOnly,
	string Label,
	Guid FieldId,
	int Order,
	bool FromProperty = false,
	MagnoliaLink? Link = null,
	bool LinkLike = false,
	bool NodeName = false,
	MagnoliaFileNode? File = null,
	bool InPart = false,
	string? InPartReason = null,
	MagnoliaStructuredField? Structured = null,
	bool AssetFile = false,
	string? Help = null,
	string? Section = null,
	int? SectionOrder = null)
{
	/// <summary>The reason a property that looks like a link (<see cref="LinkLike"/>) is read-only.</summary>
	internal const string LinkLikeReason =
		"This Magnolia property holds what looks like a link (an item's identifier), but no form states its kind; Ixrovik shows it read-only so the link cannot be broken by typing. Edit it in Magnolia.";

	/// <summary>The reason a property with no field kind (<see cref="ConnectorKind"/> not known) is read-only.</summary>
	internal const string PropertyWithoutKindReason =
		"This Magnolia property's type has no field kind in Ixrovik (no form describes it); it is shown read-only. Edit it in Magnolia.";

	/// <summary>The connector setup field whose edit renames the entry in Magnolia.</summary>
	internal const string EntryNodeNameField = "name";

	/// <summary>The reason a field that is also the entry's node name (<see cref="NodeName"/>) is read-only.</summary>
	internal const string NodeNameReason =
		"This entry's name is also its node name in Magnolia; a save here would change the property but not the node. Rename the entry in Magnolia.";

	/// <summary>True for a structured field declared inside another structure, rather than on the form itself.</summary>
	public bool Nested { get; init; }

	/// <summary>Magnolia's declared presentation of this field — its label, section, in-section position, order, and help.</summary>
	public ContentFieldPresentation Presentation() =>
		new(
			string.IsNullOrWhiteSpace(Label) ? Name : Label,
			// A section needs a name — blank is none.
			string.IsNullOrWhiteSpace(Section) ? null : Section,
			// A position refers into its section, so it travels only with one.
			string.IsNullOrWhiteSpace(Section) ? null : SectionOrder,
			Order,
			string.IsNullOrWhiteSpace(Help) ? null : Help);

	/// <summary>The content-field kind: structured for a structured field whose parts are edited, else the kind the connector's kind maps to (<see cref="MagnoliaFieldKinds"/>).</summary>
	public ContentFieldKind Kind => Structured is { IsEdited: true }
		? ContentFieldKind.Layout
		: MagnoliaFieldKinds.Of(ConnectorKind);

	/// <summary>True when this field is a structured composite.</summary>
	public bool IsComposed => Kind == ContentFieldKind.Layout;

	/// <summary>The property this field's value is saved to: its own name for a part field, else the schema's property for the name, localization, and locale.</summary>
	public string PropertyIn(MagnoliaSchema schema, string locale) =>
		InPart ? Name : schema.PropertyOf(Name, Localized, locale);

	/// <summary>
	/// The reason this field is read-only, when it is — the naming reason when
	/// its name is also its node name, else the value reason.
	/// </summary>
	public string? ReadOnlyReason => NodeName ? NodeNameReason : ValueReason;

	/// <summary>
	/// The reason this field's value is read-only, when it is: an asset's file,
	/// a link-like or kindless property, the part's reason, the composite, the
	/// kind's reason, missing link or file facts, a reserved file node name, or
	/// the form's own read-only mark. Null when the field is editable.
	/// </summary>
	public string? ValueReason
	{
		// ReadOnlyReason puts the node-name reason ahead of everything here, so a node-name field
		// reports renaming even when this getter returns null.
		get
		{
			// Checked first so an asset's file field always gets the Media Browser reason, even
			// when it is also link-like, kindless or marked read-only by its form.
			if (AssetFile)
				return "An asset's file is changed by uploading or replacing the asset in the Media Browser, not by saving its form.";
			// Link-like is tested before the kind, so a property whose kind would map to an
			// editable one is still read-only when it looks like an identifier, keeping the link
			// from being broken by typing.
			if (FromProperty && LinkLike)
				return LinkLikeReason;
			// A field with no known kind is only blocked here when it comes from a stored
			// property; a form-declared unknown kind falls through to MagnoliaFieldKinds.ReasonOf
			// below, which gives the kind-specific text instead.
			if (Kind == ContentFieldKind.Unknown && FromProperty)
				// A property no form describes: no codec edits it faithfully.
				return PropertyWithoutKindReason;
			// The chain returns the first non-null reason, so order sets precedence: a part's own
			// reason wins over the structure's, and the form's ReadOnly flag is consulted last,
			// only when no kind, link or file reason applies. Moving the ReadOnly check earlier
			// would hide the more specific reasons behind the generic one.
			return InPartReason
				?? (Structured is { IsEdited: false } unsupported ? unsupported.Reason : null)
				?? (Structured is { IsEdited: true } ? "A structured field's parts are edited as its slot's items, not as one value." : null)
				?? MagnoliaFieldKinds.ReasonOf(ConnectorKind)
				?? (Kind == ContentFieldKind.ReferenceList && Link is null
					? "Magnolia's connector does not state which workspace this link list names items of (a connector before its link facts); Ixrovik shows it read-only. Update the Ixrovik connector in Magnolia, or edit it in Magnolia."
					: null)
				?? (Kind == ContentFieldKind.Attachment && File is null
					? "Magnolia's connector does not state where this upload field keeps its file (it keeps it on the item itself, or the connector predates upload fields); Ixrovik shows it read-only. Edit it in Magnolia."
					: Kind == ContentFieldKind.Attachment && File is { Writable: false }
						? "This Magnolia upload field keeps its file in a node of a reserved name; Ixrovik shows it read-only. Edit it in Magnolia."
					: ReadOnly ? "Magnolia's form shows this field read-only." : null);
		}
	}
}
