using System.Linq;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Management;

/// <summary>A strongly-typed id reference.</summary>
public sealed record UmbracoReference(System.Guid Id);

/// <summary>Paged envelope as Umbraco serialises it: <c>{ "total": n, "items": [...] }</c>.</summary>
public sealed record UmbracoPaged<T>(long Total, IReadOnlyList<T> Items);

/// <summary>Subset of the <c>server/status</c> body — only what env validation needs.</summary>
public sealed record UmbracoServerInformation(string? Version, string? AssemblyVersion,
    string? BaseUtcOffset, string? RuntimeMode)
{
    /// <summary>
    /// The release portion of <see cref="AssemblyVersion"/> (e.g. <c>10.2.0</c> out of
    /// <c>10.2.0+39097a5a…</c>). The build-metadata suffix is stripped first, since
    /// <c>System.Version</c> tolerates neither <c>+</c> nor <c>-</c>.
    /// </summary>
    public System.Version? Release
    {
        get
        {
            // AssemblyVersion wins over Version when both are set; Version is only consulted when
            // AssemblyVersion is null, so an empty AssemblyVersion yields null without falling
            // back.
            var raw = AssemblyVersion ?? Version;
            if (string.IsNullOrEmpty(raw))
            {
                // A missing version reads as unknown, and an unknown release never meets the
                // minimum.
                return null;
            }

            // A separator at index 0 is treated as no separator, so the whole string goes to
            // TryParse and fails rather than parsing an empty core.
            var cut = raw.IndexOfAny(['+', '-']);
            // For "10.2.0-rc1+abc" the first separator is '-', giving "10.2.0"; anything after the
            // earliest '+' or '-' is dropped.
            var core = cut > 0 ? raw[..cut] : raw;
            // Unparseable input yields null instead of throwing, which makes MeetsMinimum false
            // rather than failing validation with an exception.
            return System.Version.TryParse(core, out var baseVersion) ? baseVersion : null;
        }
    }

    /// <summary>True when the server release clears <see cref="UmbracoConnectionSettings.MinimumUmbracoVersion"/>.</summary>
    public bool MeetsMinimum => Release is { } release && release >= UmbracoConnectionSettings.MinimumUmbracoVersion;
}

/// <summary>Subset of the <c>user/current</c> body — effective permissions of the configured account.</summary>
/// <param name="Languages">Languages the account may write; empty together with a false
/// <see cref="HasAccessToAllLanguages"/> means read-only.</param>
/// <param name="AllowedSections">Umbraco sections the account may open (<c>content</c>, <c>settings</c>, …).</param>
public sealed record UmbracoCurrentUser(System.Guid Id, string Name, string? Email, string UserName,
    string? LanguageIsoCode, IReadOnlyList<UmbracoReference> DocumentStartNodeIds, bool HasDocumentRootAccess,
    IReadOnlyList<UmbracoReference> MediaStartNodeIds, bool HasMediaRootAccess,
    IReadOnlyList<string> Languages, bool HasAccessToAllLanguages,
    IReadOnlyList<string> FallbackPermissions, IReadOnlyList<string> AllowedSections, bool IsAdmin,
    IReadOnlyList<UmbracoReference> UserGroupIds)
{
    /// <summary>True when the account may write the given culture (<c>null</c> is the default language).</summary>
    public bool MayWriteLocale(string? culture)
        => culture is null || HasAccessToAllLanguages
           || Languages.Contains(culture, System.StringComparer.OrdinalIgnoreCase);
}

/// <summary>One entry of the <c>language</c> collection — a configured content language.</summary>
public sealed record UmbracoLanguage(string IsoCode, string Name, bool IsDefault,
    bool IsMandatory, string? FallbackIsoCode);
