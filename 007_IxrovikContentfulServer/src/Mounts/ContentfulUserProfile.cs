namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>What a Contentful user is known by here: the user name suggested for its account, and its display name.</summary>
internal sealed record ContentfulUserProfile(string SuggestedUserName, string DisplayName);
