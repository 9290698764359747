/*
 * One column of SchemaContainer.Columns, with allowed and disallowed lists and nullable Maxitems.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record SchemaColumn(
    int ColPos,
    string Name,
    IReadOnlyList<string> Allowed,
    IReadOnlyList<string> Disallowed,
    int? Maxitems);
