/*
 * Value-equal record for a table, type, field and child, with nullable item limits.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record SchemaCollection(string Table, string Type, string Field, string Child, int? Maxitems, int? Minitems);
