namespace Ixrovik.Contentful;

/// <summary>
/// Another locale of a slot that a recorded cell's shown value depended on, with the digest that
/// locale's cell had.
/// </summary>
internal sealed record SlotPreimageDependency(string Locale, string Digest);
