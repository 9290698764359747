namespace Ixrovik.Contentful.Preview;

/// <summary>One locale a preview serves: its code, the locale it falls back to, and whether it is the default.</summary>
internal sealed record ContentfulPreviewLocale(string Code, string? FallbackCode, bool Default);
