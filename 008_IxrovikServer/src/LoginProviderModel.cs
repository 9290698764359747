namespace Ixrovik.Server;

/// <summary>One sign-in button of the sign-in page: its label and where it leads.</summary>
internal sealed record LoginProviderModel(string DisplayName, string Href);
