using Ixrovik.Content;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The <see cref="ContentFieldKind"/>s the Magnolia connector's field kinds
/// become. A connector kind not listed reads as
/// <see cref="ContentFieldKind.Unknown"/> and is read-only.
/// </summary>
internal static class MagnoliaFieldKinds
{
	/// <summary>The kind the connector reports, else <see cref="ContentFieldKind.Unknown"/> (read-only).</summary>
	public static ContentFieldKind Of(string kind) => kind switch
	{
		"text" => ContentFieldKind.Text,
		"multilineText" => ContentFieldKind.MultilineText,
		"richText" => ContentFieldKind.RichText,
		"boolean" => ContentFieldKind.Boolean,
		"date" => ContentFieldKind.Date,
		"dateTime" => ContentFieldKind.DateTime,
		"number" => ContentFieldKind.Number,
		"reference" => ContentFieldKind.Reference,
		"referenceList" => ContentFieldKind.ReferenceList,
		"image" => ContentFieldKind.Image,
		"textList" => ContentFieldKind.TextList,
		"attachment" => ContentFieldKind.Attachment,
		_ => ContentFieldKind.Unknown,
	};

	/// <summary>
	/// Why a field of this kind is not editable: a composite field kept as
	/// child nodes, a kind the connector could not tell, or a kind Ixrovik
	/// has no editor for. Null where the kind is editable.
	/// </summary>
	public static string? ReasonOf(string kind) => Of(kind) != ContentFieldKind.Unknown ? null
		: kind switch
		{
			"json" => "This Magnolia field keeps its parts as child nodes (a composite, multi or switchable field); Ixrovik shows it read-only. Edit it in Magnolia.",
			"" or "unknown" or null => "Magnolia's connector could not tell this field's kind; Ixrovik shows it read-only. Edit it in Magnolia.",
			_ => $"Ixrovik has no editor for Magnolia's '{kind}' field yet; it is shown read-only. Edit it in Magnolia.",
		};
}
