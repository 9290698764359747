/*
 * Compares an item-backed settings snapshot with the shipped defaults to decide which documents
 * must be staged for import, then turns that decision into a printable preview.
 * SettingsImportClassifier.Plan groups the snapshot by area without regard to case, asks each
 * area's codec how the area merges with its shipped layer, and fills a SettingsImportPlan with
 * staged candidates, value-identical and pristine counts, shipped ids missing from the snapshot,
 * and coverage gaps. SettingsImportPreview copies a plan, together with snapshot or document
 * counts, into report lines and an IsImportable gate. SettingsShippedDocuments serializes the
 * defaults provider's values into documents, with the empty Guid as the id of every singleton
 * area.
 */
using System.Text.Json;
using Ixrovik.Settings.Codecs;
using Ixrovik.Settings.Export;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Cutover;

public sealed class SettingsImportClassifier
{
    private readonly SettingsDefaultsProvider _defaults;
    private readonly SettingsAreaCodecRegistry _codecs;
    /// <summary>
    /// Area names found in the embedded defaults, built on the first call to EmbeddedAreas and
    /// reused for the life of the instance.
    /// </summary>
    private HashSet<string>? _embeddedAreas;

    public SettingsImportClassifier(
        SettingsDefaultsProvider defaults,
        SettingsAreaCodecRegistry? codecs = null)
    {
        _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
        // Without an explicit registry the classifier falls back to the default codec registry.
        _codecs = codecs ?? SettingsAreaCodecs.Default;
    }

    // Retained for source compatibility: the candidates only.
    public IReadOnlyList<SettingsImportCandidate> Classify(
        IEnumerable<SettingsDocument> itemSnapshot)
        => Plan(itemSnapshot).Candidates;

    // shippedOverride is the shipped defaults to compare against. When it is
    // null, the embedded defaults are used.
    public SettingsImportPlan Plan(
        IEnumerable<SettingsDocument> itemSnapshot,
        IReadOnlyList<SettingsDocument>? shippedOverride = null)
    {
        // Grouping ignores case, so "Workspaces" and "workspaces" form one group whose key is the
        // first spelling met.
        var snapshot = (itemSnapshot ?? throw new ArgumentNullException(nameof(itemSnapshot)))
            .GroupBy(value => value.Area, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The shipped lookup ignores case in the same way, so each snapshot group finds its
        // shipped documents whatever its spelling.
        var shipped = (shippedOverride ?? EmbeddedShipped())
            .GroupBy(value => value.Area, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<SettingsDocument>)group.ToList(), StringComparer.OrdinalIgnoreCase);
        var plan = new SettingsImportPlan();
        var candidates = new List<SettingsImportCandidate>();
        // Areas seen in the snapshot, so that the loop after the main pass can report shipped
        // areas the snapshot lacks entirely.
        var coveredAreas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in snapshot)
        {
            var codec = _codecs.GetByArea(group.Key);
            var actual = group.ToList();
            var defaults = shipped.TryGetValue(group.Key, out var values) ? values : Array.Empty<SettingsDocument>();
            coveredAreas.Add(group.Key);

            // Defaults-only areas: the shipped layer is authoritative, so
            // there is nothing to stage.
            if (codec.Kind == SettingsAreaCodecKind.DefaultsOnly)
            {
                // Every document of a defaults-only area counts as pristine: none is staged and
                // none is counted as value-identical.
                plan.Pristine += actual.Count;
                continue;
            }

            // A gap can only arise when the caller passed shippedOverride, that override has
            // nothing for this area, and the embedded defaults do. There is no continue here, so
            // the area is still classified and the plan still lists its candidates.
            if (MergesShippedLayer(codec.Kind) && defaults.Count == 0 && shippedOverride != null
                && EmbeddedAreas().Contains(group.Key))
            {
                // Without shipped defaults for an embedded merged area the
                // extra ids cannot be told apart from removals, so the plan
                // blocks on this.
                plan.ShippedCoverageGaps.Add(group.Key);
            }

            if (codec.Kind == SettingsAreaCodecKind.AllOrNothing)
            {
                // The area's only clean export is the whole set, so a value
                // difference stages the set whole.
                if (SetsEquivalent(defaults, actual))
                {
                    Count(plan, group.Key, actual.Count);
                    continue;
                }

                // Shipped ids missing from the snapshot are listed as replaced, because staging
                // the whole set drops them. For example, shipped {A, B, C} against snapshot {A,
                // B'} differs in count, so A and B' are staged and C is listed.
                plan.ReplacedShipped.AddRange(Absent(defaults, actual));
                candidates.AddRange(actual.Select(ToCandidate));
                continue;
            }

            // For the other codec kinds, shipped ids the snapshot lacks are listed as
            // shipped-only, since the report says they come back after cutover.
            plan.ShippedOnly.AddRange(Absent(defaults, actual));
            foreach (var document in actual)
            {
                // The codec decides per document. A Store decision stages the document the codec
                // returned, which may differ from the input. A ValueIdentical decision is counted,
                // and anything else, including Store with a null document, counts as pristine.
                var decision = codec.ClassifyForImport(defaults, document);
                if (decision.Disposition == SettingsImportDisposition.Store && decision.Document is not null)
                    candidates.Add(ToCandidate(decision.Document));
                else if (decision.Disposition == SettingsImportDisposition.ValueIdentical)
                    Count(plan, group.Key, 1);
                else
                    plan.Pristine++;
            }
        }

        // Shipped areas the snapshot does not cover: report their documents
        // unless the area is defaults-only.
        foreach (var group in shipped.Where(pair => !coveredAreas.Contains(pair.Key)))
        {
            // A shipped area absent from the snapshot is reported in full unless its codec is
            // defaults-only.
            var codec = _codecs.GetByArea(group.Key);
            if (codec.Kind != SettingsAreaCodecKind.DefaultsOnly)
                plan.ShippedOnly.AddRange(group.Value.Select(Key));
        }
        // Candidates are sorted by area with case-sensitive ordinal order and then by Id, so the
        // output order does not depend on the order of the snapshot.
        plan.Candidates = candidates
            .OrderBy(value => value.Area, StringComparer.Ordinal)
            .ThenBy(value => value.Id)
            .ToList();
        plan.ShippedOnly = Sorted(plan.ShippedOnly);
        plan.ReplacedShipped = Sorted(plan.ReplacedShipped);
        plan.ShippedCoverageGaps = Sorted(plan.ShippedCoverageGaps);

        return plan;
    }

    /// <summary>
    /// Parses every embedded resource again on each call, passing whether the area is hashed. Plan
    /// calls it when no override is given, and EmbeddedAreas calls it once to fill its cache.
    /// </summary>
    private IReadOnlyList<SettingsDocument> EmbeddedShipped()
        => _defaults.GetResources()
            .SelectMany(resource => SettingsDefaultsEnvelope.Parse(
                resource,
                SettingsDefaultsEnvelope.IsHashed(resource.Area)).Documents)
            .ToList();

    private HashSet<string> EmbeddedAreas()
        => _embeddedAreas ??= EmbeddedShipped().Select(document => document.Area)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The kinds in which shipped documents take part in the merged result. DefaultsOnly, and any
    /// kind not named here, is excluded from the coverage-gap check.
    /// </summary>
    private static bool MergesShippedLayer(SettingsAreaCodecKind kind)
        => kind is SettingsAreaCodecKind.UnionById
            or SettingsAreaCodecKind.SparseSingleton
            or SettingsAreaCodecKind.AllOrNothing;

    /// <summary>
    /// Drops duplicates ignoring case, keeping the first spelling, and then orders the rest
    /// ordinally.
    /// </summary>
    private static List<string> Sorted(List<string> values)
        => values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Returns the Key of each shipped document whose Guid Id is not among the snapshot ids. Area
    /// is not compared, since both lists come from one area group, and an empty shipped list yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> Absent(IReadOnlyList<SettingsDocument> shipped, IReadOnlyList<SettingsDocument> values)
    {
        if (shipped.Count == 0)
            return Array.Empty<string>();
        var present = values.Select(document => document.Id).ToHashSet();
        return shipped.Where(document => !present.Contains(document.Id)).Select(Key);
    }

    private static void Count(SettingsImportPlan plan, string area, int count)
    {
        plan.ValueIdentical += count;
        // When the area has no entry yet, TryGetValue leaves previous at 0, so the first call just
        // stores count.
        plan.ValueIdenticalByArea.TryGetValue(area, out var previous);
        plan.ValueIdenticalByArea[area] = previous + count;
    }

    /// <summary>
    /// Builds "area/id", with the Guid in D format: 32 hex digits split by hyphens.
    /// </summary>
    private static string Key(SettingsDocument document)
        => $"{document.Area}/{document.Id:D}";

    /// <summary>
    /// The sets are equivalent when the counts match and every left id has a right document with
    /// the same canonical JSON hash. ToDictionary throws ArgumentException if the right list
    /// repeats an id.
    /// </summary>
    private static bool SetsEquivalent(
        IReadOnlyList<SettingsDocument> left,
        IReadOnlyList<SettingsDocument> right)
    {
        if (left.Count != right.Count)
            return false;
        var byId = right.ToDictionary(value => value.Id);
        return left.All(value => byId.TryGetValue(value.Id, out var other)
            && IxrovikCanonicalJson.ComputeJsonHash(value.Json) == IxrovikCanonicalJson.ComputeJsonHash(other.Json));
    }

    /// <summary>
    /// SourceHash is the canonical JSON hash of the Json as staged.
    /// </summary>
    private static SettingsImportCandidate ToCandidate(SettingsDocument value)
        => new()
        {
            Area = value.Area,
            Id = value.Id,
            Json = value.Json,
            SourceHash = IxrovikCanonicalJson.ComputeJsonHash(value.Json)
        };
}

/// <summary>
/// Holds the result of reading the item-backed store: documents, shipped documents, skipped areas
/// and per-area read failures. Areas and DocumentsByArea are recomputed on every access.
/// </summary>
public sealed class SettingsItemSnapshot
{
    public List<SettingsDocument> Documents { get; set; } = new();
    public List<SettingsDocument> Shipped { get; set; } = new();
    public List<string> SkippedAreas { get; set; } = new();
    public List<string> Failures { get; set; } = new();
    public IReadOnlyList<string> Areas => Documents.Select(document => document.Area)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(area => area, StringComparer.Ordinal)
        .ToList();
    public IReadOnlyDictionary<string, int> DocumentsByArea => Documents
        .GroupBy(document => document.Area, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Throws when any area failed to read, and otherwise returns the same instance so calls can be
    /// chained.
    /// </summary>
    public SettingsItemSnapshot EnsureComplete()
    {
        if (Failures.Count > 0)
            throw new SettingsCutoverException("settings-import-source-incomplete", $"The item-backed snapshot could not read every settings area: {string.Join(", ", Failures)}");
        return this;
    }
}

/// <summary>
/// A report-ready summary of one import run, built either from a plan or verbatim from a fixed
/// candidate list.
/// </summary>
public sealed class SettingsImportPreview
{
    public string Source { get; set; } = string.Empty;
    public int Documents { get; set; }
    public int Areas { get; set; }
    public int ValueIdentical { get; set; }
    public int Pristine { get; set; }
    public Dictionary<string, int> ValueIdenticalByArea { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> CandidatesByArea { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> SkippedAreas { get; set; } = new();
    public List<string> ShippedOnly { get; set; } = new();
    public List<string> ReplacedShipped { get; set; } = new();
    public List<string> ShippedCoverageGaps { get; set; } = new();
    public List<string> Failures { get; set; } = new();
    public IReadOnlyList<SettingsImportCandidate> Candidates { get; set; } = new List<SettingsImportCandidate>();

    /// <summary>
    /// Copies the snapshot's skipped areas and failures into new lists, so failures recorded here
    /// make IsImportable false.
    /// </summary>
    public static SettingsImportPreview From(string source, SettingsItemSnapshot snapshot, SettingsImportPlan plan)
    {
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        var preview = From(source, snapshot.Documents.Count, snapshot.Areas.Count, plan);
        preview.SkippedAreas = snapshot.SkippedAreas.ToList();
        preview.Failures = snapshot.Failures.ToList();
        return preview;
    }

    /// <summary>
    /// This overload has no skipped areas or failures, so IsImportable depends only on the plan's
    /// coverage gaps.
    /// </summary>
    public static SettingsImportPreview From(string source, IReadOnlyList<SettingsDocument> documents, SettingsImportPlan plan)
    {
        if (documents == null)
            throw new ArgumentNullException(nameof(documents));
        return From(source, documents.Count, documents.Select(document => document.Area).Distinct(StringComparer.OrdinalIgnoreCase).Count(), plan);
    }

    // The candidate set is taken verbatim; only the report counts are
    // computed.
    public static SettingsImportPreview Verbatim(
        string source,
        IReadOnlyList<SettingsImportCandidate> candidates)
    {
        if (candidates == null)
            throw new ArgumentNullException(nameof(candidates));
        return new SettingsImportPreview
        {
            Source = source ?? string.Empty,
            Documents = candidates.Count,
            Areas = candidates.Select(candidate => candidate.Area).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            CandidatesByArea = candidates
                .GroupBy(candidate => candidate.Area, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase),
            Candidates = candidates
        };
    }

    /// <summary>
    /// Plan lists and CandidatesByArea are shared by reference, so changing them on the preview
    /// also changes the plan. Only ValueIdenticalByArea is copied.
    /// </summary>
    private static SettingsImportPreview From(
        string source,
        int documents,
        int areas,
        SettingsImportPlan plan)
    {
        if (plan == null)
            throw new ArgumentNullException(nameof(plan));
        return new SettingsImportPreview
        {
            Source = source ?? string.Empty,
            Documents = documents,
            Areas = areas,
            ValueIdentical = plan.ValueIdentical,
            Pristine = plan.Pristine,
            ValueIdenticalByArea = new(plan.ValueIdenticalByArea, StringComparer.OrdinalIgnoreCase),
            CandidatesByArea = plan.CandidatesByArea,
            ShippedOnly = plan.ShippedOnly,
            ReplacedShipped = plan.ReplacedShipped,
            ShippedCoverageGaps = plan.ShippedCoverageGaps,
            Candidates = plan.Candidates
        };
    }

    /// <summary>
    /// Yields lines lazily. The value-identical, shipped-only and replaced lines appear only when
    /// their counts are above zero, and each coverage gap and failure produces its own ERROR line.
    /// </summary>
    public IEnumerable<string> Report()
    {
        yield return $"source: {Source}";
        yield return $"{Candidates.Count} document(s) to stage across {CandidatesByArea.Count} area(s), " +
            $"from {Documents} document(s) across {Areas} area(s)";
        if (ValueIdentical > 0)
            yield return $"value-identical with the shipped defaults (kept in the shipped layer, not staged): {ValueIdentical}";
        foreach (var area in SkippedAreas)
            yield return $"skipped area (no document store): {area}";
        if (ShippedOnly.Count > 0)
            yield return $"shipped documents absent from the snapshot that REAPPEAR after cutover " +
                $"(union areas have no tombstones): {ShippedOnly.Count}";
        if (ReplacedShipped.Count > 0)
            yield return $"shipped documents absent from the snapshot that are GONE after cutover " +
                $"(all-or-nothing areas replace the shipped set wholesale): {ReplacedShipped.Count}";
        foreach (var area in ShippedCoverageGaps)
            yield return $"ERROR shipped defaults missing for merged area {area}";
        foreach (var failure in Failures)
            yield return $"ERROR unreadable area {failure}";
    }

    /// <summary>
    /// Matches the ERROR lines of Report: any failure or coverage gap blocks the import.
    /// </summary>
    public bool IsImportable => Failures.Count == 0 && ShippedCoverageGaps.Count == 0;
}

// Shipped defaults as settings documents, one per area entry.
public static class SettingsShippedDocuments
{
    /// <summary>
    /// Builds seven singleton areas and ten collection areas. A singleton always yields one
    /// document, even when its value is null, while a null collection yields none.
    /// </summary>
    public static IReadOnlyList<SettingsDocument> From(SettingsDefaultsProvider defaults)
    {
        if (defaults == null)
            throw new ArgumentNullException(nameof(defaults));
        var documents = new List<SettingsDocument>();
        documents.AddRange(Singleton("root-settings", defaults.GetRootDefaults()));
        documents.AddRange(Singleton("search-settings", defaults.GetSearchDefaults()));
        documents.AddRange(Singleton("reviews-settings", defaults.GetReviewsDefaults()));
        documents.AddRange(Singleton("translation-settings", defaults.GetTranslationDefaults()));
        documents.AddRange(Singleton("mcp-access", defaults.GetMcpAccessDefaults()));
        documents.AddRange(Singleton("ai-text-edit", defaults.GetAiTextEditDefaults()));
        documents.AddRange(Singleton("ai-image-edit", defaults.GetAiImageEditDefaults()));
        documents.AddRange(Collection("workspaces", defaults.GetWorkspaceDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("home-quick-actions", defaults.GetHomeQuickActionDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("tree-indicators", defaults.GetTreeIndicatorDefaults(), value => value.Id.Value));
        // Project templates expose their Id as a Guid directly, unlike the other collections,
        // which read .Value.
        documents.AddRange(Collection("project-templates", defaults.GetProjectTemplateDefaults(), value => value.Id));
        documents.AddRange(Collection("agent-skills", defaults.GetAgentSkillDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("agent-tools", defaults.GetAgentToolDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("agent-profiles", defaults.GetAgentProfileDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("agent-settings-folders", defaults.GetAgentSettingsFolderDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("ai-generators", defaults.GetAiGeneratorDefaults(), value => value.Id.Value));
        documents.AddRange(Collection("content-schemas", defaults.GetContentSchemaDefaults(), value => value.Id.Value));
        return documents;
    }

    /// <summary>
    /// Serializes with the default JsonSerializer options.
    /// </summary>
    public static SettingsDocument Document<T>(string area, Guid id, T value)
        => new()
        {
            Area = area,
            Id = id,
            Json = JsonSerializer.Serialize(value)
        };

    private static IEnumerable<SettingsDocument> Singleton<T>(string area, T value)
        => new[] { Document(area, Guid.Empty, value) };

    /// <summary>
    /// Each item becomes a document whose id is taken from the item by the given selector.
    /// </summary>
    private static IEnumerable<SettingsDocument> Collection<T>(
        string area,
        IEnumerable<T> values,
        Func<T, Guid> id)
        => (values ?? Enumerable.Empty<T>()).Select(value => Document(area, id(value), value));
}
