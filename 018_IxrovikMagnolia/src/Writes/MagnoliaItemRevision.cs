using System;
using System.Diagnostics.CodeAnalysis;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// A Magnolia item revision. <paramref name="Item"/> is the item's <see cref="ItemToken"/>. <paramref name="Composition"/>
/// is the <see cref="CompositionToken"/> of an item that has a composition of its own, which is a page.
/// As a single <see cref="RevisionToken"/> it reads <c>"Item~Composition"</c>, with the <see cref="Separator"/>
/// between the two tokens. An item without a composition, such as a component, is written as its item token alone.
/// </summary>
internal sealed record MagnoliaItemRevision(ItemToken Item, CompositionToken? Composition)
{
	/// <summary>
	/// The character that separates the item token from the composition token in a revision.
	/// </summary>
	public const char Separator = '~';

	/// <summary>
	/// The node that <see cref="Item"/> names: its workspace and its uuid, lower-cased.
	/// </summary>
	public NodeAddress Node => new(this.Item.Workspace, this.Item.Uuid.ToLowerInvariant());

	/// <summary>
	/// The revision text: the item token, followed by the separator and the composition token where there is one.
	/// </summary>
	public override string ToString() => this.Composition is { } composition
		? $"{this.Item}{Separator}{composition}"
		: this.Item.ToString();

	/// <summary>This revision as a <see cref="RevisionToken"/>.</summary>
	public RevisionToken ToToken() => RevisionToken.From(this.ToString());

	/// <summary>
	/// Reads <paramref name="text"/> as a revision. The text can be an item token alone. It can also be an item token
	/// and a composition token joined by the <see cref="Separator"/>. In that case both tokens must share the same
	/// workspace and ordinal, and the composition's page must match the item's uuid, ignoring case.
	/// Any other text gives false rather than an exception.
	/// </summary>
	public static bool TryParse(string? text, [NotNullWhen(true)] out MagnoliaItemRevision? revision)
	{
		revision = null;

		if (string.IsNullOrEmpty(text))
			return false;

		// Only the first separator splits the text, so any later separator falls into the
		// composition part and must be accepted or refused by its parser.
		int boundary = text.IndexOf(Separator);

		if (boundary < 0)
		{
			if (!ItemToken.TryParse(text, out var item))
				return false;

			revision = new MagnoliaItemRevision(item, null);
			return true;
		}

		// Both halves must parse on their own. A separator with nothing before or after it gives
		// false.
		if (!ItemToken.TryParse(text[..boundary], out var holder)
			|| !CompositionToken.TryParse(text[(boundary + 1)..], out var composition))
			return false;

		// The workspace must match exactly, while the page is matched to the uuid ignoring case.
		// So "Ab" and "ab" name one page, but two workspaces that differ only in case never do.
		if (!string.Equals(holder.Workspace, composition.Workspace, StringComparison.Ordinal)
			|| !string.Equals(holder.Uuid, composition.Page, StringComparison.OrdinalIgnoreCase)
			|| holder.Ordinal != composition.Ordinal)
			return false;

		revision = new MagnoliaItemRevision(holder, composition);
		return true;
	}

	/// <inheritdoc cref="TryParse(string?, out MagnoliaItemRevision?)"/>
	public static bool TryParse(RevisionToken? token, [NotNullWhen(true)] out MagnoliaItemRevision? revision) =>
		TryParse(token?.Value, out revision);

	/// <summary>
	/// The revision that <paramref name="record"/> bears. This is its <see cref="NodeRecord.Token"/> read as an item
	/// token, together with its <see cref="NodeRecord.CompositionToken"/> where the record reports one.
	/// The result is null if the token does not parse as an item token. It is also null if a reported composition
	/// token does not parse or has another ordinal.
	/// </summary>
	public static MagnoliaItemRevision? Of(NodeRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);

		if (!ItemToken.TryParse(record.Token, out var item))
			return null;

		CompositionToken? composition = null;

		// A null or empty composition token means the record has no composition, and the item
		// token stands alone. Only a non-empty token can make the whole result null.
		if (record.CompositionToken is { Length: > 0 } reported)
		{
			// A reported composition that fails to parse voids the revision; dropping it would
			// quietly turn a page revision into a bare item revision.
			if (!CompositionToken.TryParse(reported, out composition) || composition.Ordinal != item.Ordinal)
				return null;
		}

		return new MagnoliaItemRevision(item, composition);
	}

	/// <summary>
	/// The revision that <paramref name="answer"/> reports for <paramref name="node"/>. This is the node's item token
	/// and, where <paramref name="page"/> is set, its composition token as well.
	/// The result is null if the answer names no item token for the node. For a page, it is also null if the answer
	/// names no composition token, or one with another ordinal.
	/// </summary>
	public static MagnoliaItemRevision? Of(MutationAnswer answer, NodeAddress node, bool page)
	{
		ArgumentNullException.ThrowIfNull(answer);
		ArgumentNullException.ThrowIfNull(node);

		// The node's uuid is passed as given, so the answer lookup decides whether case matters
		// here, unlike in Names and TryParse.
		if (answer.ItemTokenOf(node.Workspace, node.Uuid) is not { } item)
			return null;

		// A non-page never looks up a composition, even if the answer carries one for this node.
		if (!page)
			return new MagnoliaItemRevision(item, null);

		// A page must have a composition with the item's ordinal. Without one there is no revision
		// rather than an item-only one.
		if (answer.CompositionTokenOf(node.Workspace, node.Uuid) is not { } composition
			|| composition.Ordinal != item.Ordinal)
			return null;

		return new MagnoliaItemRevision(item, composition);
	}

	/// <summary>Whether <paramref name="node"/> is the one this revision's item names: the same workspace, and the same uuid ignoring case.</summary>
	public bool Names(NodeAddress node) =>
		string.Equals(this.Item.Workspace, node.Workspace, StringComparison.Ordinal)
			&& string.Equals(this.Item.Uuid, node.Uuid, StringComparison.OrdinalIgnoreCase);
}
