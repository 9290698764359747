using System;
using System.Diagnostics.CodeAnalysis;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// The revision of a part that bears no revision of its own. It is the holder's <see cref="ItemToken"/>, prefixed
/// with <see cref="AbsentPrefix"/>.
/// </summary>
internal static class MagnoliaPartRevision
{
	/// <summary>The prefix that marks the revision of an absent part.</summary>
	public const string AbsentPrefix = "mgpa.";

	/// <summary>The revision of an absent part: <paramref name="holder"/>'s own <see cref="ItemToken"/>, prefixed with <see cref="AbsentPrefix"/>.</summary>
	public static RevisionToken Absent(ItemToken holder)
	{
		ArgumentNullException.ThrowIfNull(holder);

		// An item revision never starts with this prefix unless an item token can, so the prefix
		// keeps the two kinds of revision apart when read back.
		return RevisionToken.From($"{AbsentPrefix}{holder}");
	}

	/// <summary>
	/// Whether <paramref name="token"/> is a revision made by <see cref="Absent"/>. Where it is,
	/// <paramref name="holder"/> is the holder it names.
	/// </summary>
	public static bool TryParseAbsent(RevisionToken? token, [NotNullWhen(true)] out ItemToken? holder)
	{
		holder = null;

		// The prefix is matched by case. The rest must parse as a whole item token, so text like
		// "mgpa." alone, or a prefixed item~composition pair, gives false unless ItemToken accepts
		// it.
		return token?.Value is { } value
			&& value.StartsWith(AbsentPrefix, StringComparison.Ordinal)
			&& ItemToken.TryParse(value[AbsentPrefix.Length..], out holder);
	}
}
