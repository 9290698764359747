/*
 * Carries the fields of a version-restore request; all members but ReplaceUnkeptDraft are
 * nullable, so an absent value stays null.
 */
namespace Ixrovik.Operations;

using Ixrovik.Content;
using Ixrovik.Extensions.Revisions;

public sealed class VersionRestoreRequest
{
	public string? Store { get; set; }

	public Guid? ItemId { get; set; }

	public string? Language { get; set; }

	public int? Version { get; set; }

	public string? VersionId { get; set; }

	public string? ExpectedRevision { get; set; }

	public Guid? SessionId { get; set; }

	public bool ReplaceUnkeptDraft { get; set; }
}
