namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// One storage (<c>sys_file_storage</c>) offered for an acquisition — the handle the visual picker
/// decides on.
/// </summary>
public sealed record SchemaStorage(long Uid, string Name, string Driver, bool Online, bool Public,
	bool Default);
