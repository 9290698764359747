using Microsoft.Extensions.Logging;
using Ixrovik.Settings.Sql;
using System.Reflection;
using System.Text.Json;

namespace Ixrovik.Server.DevSeed;

/// <summary>Seeds every dev fixture document into the typed-settings surface on a development host,
/// idempotently. The UL.2 "development seeder" half: migration writes these documents; the dev host has
/// no migration, so this class inserts the same shapes directly.
/// </summary>
/// <remarks>
/// <para>Two environment gates, both required: the host's EnvironmentName must be Development (the
/// IHostEnvironment gate the call site checks) AND the IXROVIK_DEV_SEED sentinel must equal "1". The
/// host's own app-token keys are injected by Aspire's environment callback regardless of the sentinel,
/// so the opt-in sentinel is the decisive default-safety lever — seeding is never accidental.</para>
///
/// <para>Fixture JSON is embedded as manifest resources under the external-API SHAPE the egress face
/// serializes — keys match the ScriptStartCommand / CompileRequest / DebugSettings records the dev shell
/// already validates, nothing invented. Seeding never overwrites a document someone (or a live host) has
/// already saved: exactly the missing ROWS are inserted.</para>
///
/// <para>This class deliberately knows no settings area semantics: an area is <c>settings:{area}</c> and
/// a resource's <c>{ "area", "documents": [{ "id", "document" }] }</c> shape is the whole contract. New
/// settings areas carry their OWN fixtures (NuGetAccess, DocumentViewing) and never touch this code
/// unless they need the settings <em>reference</em> helpers the DebugSettings adapter does.</para>
/// </remarks>
public sealed class DevSettingsSeeder
{
    /// <summary>Environment variable sentinel; only the value "1" arms seeding.</summary>
    public const string EnableVariable = "IXROVIK_DEV_SEED";

    /// <summary>Compatibility package-mode sentinel. Development seed fixtures are file-backed, so runtime
    /// compatibility escalates instead of creating those recognised copies in SQL settings.</summary>
    public const string PackageModeVariable = "IXROVIK_COMPAT_RESOURCES";

    private const string ResourceFolder = "DevFixtures";

    private readonly ISettingsDocumentStore _store;
    private readonly ILogger<DevSettingsSeeder> _logger;
    private readonly IReadOnlyList<Assembly> _contributed;

    public DevSettingsSeeder(
        ISettingsDocumentStore store,
        ILogger<DevSettingsSeeder> logger,
        IEnumerable<DevFixturesContribution>? contributions = null)
    {
        // The store is required up front because the instance gate reads its IsConfigured.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // the content BUNDLE pattern: each licensed-store host that carries development fixtures registers one
        // DevFixturesContribution per assembly; the host's own fixtures stay in this assembly.
        _contributed = (contributions ?? []).Select(contribution => contribution.Assembly).ToList();
    }

    /// <summary>Pure gate the call site checks so the magic of the seeder stays testable without a
    /// host: only a Development environment, a configured store, and the sentinel set together, with no
    /// compatibility package mode.</summary>
    public static bool ShouldRun(bool isDevelopment, bool storeConfigured, string? enableValue, string? packageModeValue) =>
        isDevelopment && storeConfigured && string.Equals(enableValue?.Trim(), "1", StringComparison.Ordinal)
        && string.IsNullOrWhiteSpace(packageModeValue);

    /// <summary>
    /// Reads the process environment on every call, so a sentinel changed after construction is
    /// seen.
    /// </summary>
    public bool ShouldRun(bool isDevelopment) =>
        ShouldRun(isDevelopment, _store.IsConfigured,
            Environment.GetEnvironmentVariable(EnableVariable), Environment.GetEnvironmentVariable(PackageModeVariable));

    /// <summary>
    /// Inserts every embedded fixture document that is not already present. Missing rows are
    /// inserted; existing rows are left untouched so a developer's or a live host's saved
    /// settings always win. Returns the (area, id) pairs that were actually inserted.
    /// </summary>
    public DevSeedResult Seed() => Seed(LoadEmbeddedFixtures(_contributed));

    /// <summary>Seeds an explicit fixture set — the embedded resources plus anything a host adds, and the coverage
    /// seam the X-owner test points at without boot-time environment gating.</summary>
    public DevSeedResult Seed(IEnumerable<DevSeedFixture> fixtures)
    {
        var result = new DevSeedResult();
        foreach (var fixture in fixtures)
        {
            foreach (var item in fixture.Documents)
            {
                // A string-valued document is stored as its text, letting a fixture carry
                // pre-serialized JSON; anything else is stored as its raw JSON. Example:
                // "{\"a\":1}" stores {"a":1}, not the quoted string.
                var documentJson = item.Document.ValueKind == JsonValueKind.String
                    ? item.Document.GetString() ?? string.Empty
                    : item.Document.GetRawText();

                // TryInsert decides presence per (area, id); a false return is counted as skipped,
                // so an existing row is never overwritten.
                if (_store.TryInsert(fixture.Area, item.Id, documentJson))
                    result.Inserted.Add((fixture.Area, item.Id));
                else
                    result.Skipped.Add((fixture.Area, item.Id));
            }
        }

        // Logs counts only; a run with no fixtures still logs "0 … 0".
        _logger.LogInformation(
            "[DevSeed] Seeded {Inserted} typed-settings document(s); {Skipped} already present.",
            result.Inserted.Count,
            result.Skipped.Count);

        return result;
    }

    /// <summary>Enumerates every embedded fixture JSON resource under the <c>DevFixtures</c> folder
    /// that every contributed assembly carries — the host's own plus the contributions' — in a stable
    /// order.</summary>
    public static IReadOnlyList<DevSeedFixture> LoadEmbeddedFixtures(IEnumerable<Assembly>? contributed = null)
    {
        var fixtures = new List<DevSeedFixture>();
        // The seeder's own assembly comes first, then contributions in registration order;
        // Distinct drops a contribution naming the host assembly again.
        foreach (var assembly in new[] { typeof(DevSettingsSeeder).Assembly }
                     .Concat(contributed ?? [])
                     .Distinct())
        {
            // Manifest names are dotted, so with assembly name "A" the fixture
            // "DevFixtures/x.json" is found as "A.DevFixtures.x.json".
            var prefix = $"{assembly.GetName().Name}.{ResourceFolder}.";
            // an assembly without this folder contributes nothing and is not an error
            foreach (var resourceName in assembly.GetManifestResourceNames()
                         .Where(name => name.StartsWith(prefix, StringComparison.Ordinal)
                                        && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(name => name, StringComparer.Ordinal))
            {
                // The name came from the same assembly's listing, so a null stream is treated as a
                // broken resource rather than skipped.
                using var stream = assembly.GetManifestResourceStream(resourceName)
                    ?? throw new InvalidOperationException($"Dev fixture resource '{resourceName}' could not be opened.");
                fixtures.Add(Parse(stream, resourceName));
            }
        }

        return fixtures;
    }

    /// <summary>Parses one fixture document: <c>{ area, documents: [{ id, document }] }</c>, or
    /// <c>{ area, items: [{ Id, ... }] }</c> where each whole item is the stored document.</summary>
    public static DevSeedFixture Parse(Stream stream, string sourceName)
    {
        // Malformed JSON throws JsonException here; Parse does not catch it, so one bad resource
        // stops the whole load.
        using var json = JsonDocument.Parse(stream);
        var root = json.RootElement;

        // A missing area property throws KeyNotFoundException; only a JSON null area reaches the
        // explicit message.
        var area = root.GetProperty("area").GetString()
            ?? throw new InvalidOperationException($"Dev fixture '{sourceName}' has no area.");
        var fixture = new DevSeedFixture { Area = area, Source = sourceName };
        // When both collections are present, documents wins and items is ignored.
        if (root.TryGetProperty("documents", out var documents))
        {
            foreach (var entry in documents.EnumerateArray())
            {
                // Guid.Parse throws FormatException on a malformed id; ids are not checked for
                // duplicates, and a duplicate is simply skipped by the store.
                var id = Guid.Parse(entry.GetProperty("id").GetString()
                    ?? throw new InvalidOperationException($"Dev fixture '{sourceName}' has a document without id."));
                // Clone detaches the element from the JsonDocument disposed at the end of Parse;
                // without it the stored element would be unreadable.
                fixture.Documents.Add(new DevSeedDocument { Id = id, Document = entry.GetProperty("document").Clone() });
            }

            return fixture;
        }
        if (!root.TryGetProperty("items", out var items))
            throw new InvalidOperationException($"Dev fixture '{sourceName}' has neither a documents nor an items collection.");

        foreach (var item in items.EnumerateArray())
        {
            // Items use "Id" with a capital I, matching the property name of the stored item;
            // property lookup is case-sensitive.
            var id = Guid.Parse(item.GetProperty("Id").GetString()
                ?? throw new InvalidOperationException($"Dev fixture '{sourceName}' has an item without Id."));
            fixture.Documents.Add(new DevSeedDocument { Id = id, Document = item.Clone() });
        }

        return fixture;
    }
}

/// <summary>An assembly that carries embedded development fixtures under its own <c>DevFixtures</c> folder.</summary>
public sealed class DevFixturesContribution
{
    public DevFixturesContribution(Assembly assembly)
    {
        Assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
    }

    public Assembly Assembly { get; }
}

/// <summary>One area's fixture documents, as read from one fixture resource.</summary>
public sealed class DevSeedFixture
{
    /// <summary>The settings area the documents are stored under.</summary>
    public string Area { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public List<DevSeedDocument> Documents { get; } = new();
}

/// <summary>One fixture document: its id and the settings document stored under it.</summary>
public sealed class DevSeedDocument
{
    /// <summary>The item id (items) or document id (documents).</summary>
    public Guid Id { get; set; }

    public System.Text.Json.JsonElement Document { get; set; }
}

/// <summary>Outcome of one seeding run — what was inserted versus what was already present.</summary>
public sealed class DevSeedResult
{
    public List<(string Area, Guid Id)> Inserted { get; } = new();

    public List<(string Area, Guid Id)> Skipped { get; } = new();
}
