/*
 * Checks IxrovikSettings.GetIgnoredPlaceholders over a stub schema store that holds one schema per
 * given IgnoredPlaceholders string. Each list is split on commas and line breaks, trimmed and
 * deduplicated regardless of case, and a missing store gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The placeholders the editor offers no insert options for, as the content schemas list them.
/// </summary>
public class IgnoredPlaceholdersTests
{
    /// <summary>
    /// Only GetAll is used. Every other member throws, so any unexpected call fails the test.
    /// </summary>
    private sealed class Schemas : IContentSchemaStore
    {
        private readonly ContentSchemaConfig[] _all;
        public Schemas(params string[] ignored) => _all = ignored.Select(value => new ContentSchemaConfig { IgnoredPlaceholders = value }).ToArray();
        public IReadOnlyList<ContentSchemaConfig> GetAll() => _all;
        public ContentSchemaConfig Get(SettingsId id) => throw new NotSupportedException();
        public SettingsId Create(ContentSchemaConfig config) => throw new NotSupportedException();
        public void Update(ContentSchemaConfig config) => throw new NotSupportedException();
        public void Delete(SettingsId id) => throw new NotSupportedException();
    }

    private static IxrovikSettings Settings(IContentSchemaStore schemas)
        => new(null, null, null, null, null, null, null, null, null, null, schemas);

    [Fact]
    public void EverySchemasListIsReadOnceEachWithoutCase()
    {
        // Trace: the first schema gives header, footer and HEADER, the null one gives nothing, and
        // the third gives main. The repeated HEADER and the trailing line break add nothing, which
        // leaves header, footer, main.
        var ignored = Settings(new Schemas(" header, footer\nHEADER", null, "main\r\n")).GetIgnoredPlaceholders();

        Assert.Equal(new[] { "header", "footer", "main" }, ignored);
    }

    [Fact]
    public void WithoutASchemaStoreNothingIsIgnored()
    {
        Assert.Empty(Settings(null).GetIgnoredPlaceholders());
    }
}
