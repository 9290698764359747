namespace Ixrovik.Reviews;

/// <summary>
/// The system a store's comments belong to, and where a reviewer connects an account to it; a
/// null Url offers no sign-in route.
/// </summary>
public sealed record CommentAccountLink(string SystemName, string? Url);
