namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>A Contentful user as <c>/users/me</c> answers: its stable id, and its email and name when given.</summary>
internal sealed record ContentfulUserInfo(string Id, string? Email, string? FirstName, string? LastName);
