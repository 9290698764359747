namespace Ixrovik.Umbraco.Management;

/// <summary>An Umbraco user as the user item list gives it: its id and display name.</summary>
public sealed record UmbracoUserItem(Guid Id, string Name);
