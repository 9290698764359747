/*
 * Turns a content node tree into canonical text lines and SHA-256 digests. Aspects builds four
 * things from one node: a root record, the owned descendants that IsOwned accepts, a one-level
 * outline of present children, and a composition list of nested areas and components. Each of
 * these is then hashed through Hash. Record, Value and Escape make every line independent of
 * property order, Unicode form and number spelling. IsExcluded, IsAbsent and IsHidden decide which
 * properties and children count at all.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Magnolia.Protocol.Canonical;

public static partial class Mcf1
{
    public static readonly IReadOnlyList<string> OwnedTypes = ["mgnl:contentNode", "mgnl:metaData", "mgnl:resource"];
    private const string Page = "mgnl:page";
    private const string Area = "mgnl:area";
    private const string Component = "mgnl:component";
    private const string NoLocation = "-";   // the root record has neither parent nor position
    /// <summary>
    /// These properties are left out of every record, and they do not stop an empty area from
    /// counting as absent.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "jcr:primaryType", "jcr:mixinTypes", "jcr:uuid", "jcr:created", "jcr:createdBy",
        "jcr:lastModified", "jcr:lastModifiedBy", "jcr:lockOwner", "jcr:lockIsDeep",
        "jcr:baseVersion", "jcr:isCheckedOut", "jcr:predecessors", "jcr:versionHistory",
    };
    private static readonly HashSet<string> FrozenOwn = new(StringComparer.Ordinal)
        { "jcr:frozenUuid", "jcr:frozenPrimaryType", "jcr:frozenMixinTypes" };
    private static readonly HashSet<string> ExcludedMixins = new(StringComparer.Ordinal) { "mix:versionable", "mgnl:hasVersion" };

    public static CanonicalAspects Aspects(CanonicalNode root, string name)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The root record uses the name passed in rather than node.Name, with "-" as both parent
        // and position.
        var rootRecord = Record(root, name, NoLocation, NoLocation);
        var identity = new List<string>();
        AppendOwned(root, identity);
        // The outline covers direct children only, with workspace-root hiding off. Each child
        // gives one line, such as id|main|mgnl:area.
        var outline = PresentChildren(root, false)
            .Select(child => Escape(child.Identifier) + "|" + Escape(child.Name) + "|" + Escape(child.PrimaryType))
            .ToList();
        var composition = new List<string> { rootRecord };
        AppendComposition(root, composition);
        List<string> tree = [rootRecord, .. identity];
        // Hash([rootRecord]) covers the root alone, while Hash(tree) adds the owned descendants in
        // the order AppendOwned emitted them.
        return new CanonicalAspects(tree, Hash([rootRecord]), Hash(tree), Hash(outline), Hash(composition));
    }

    /// <summary>
    /// An area with no children and only excluded properties counts as not present, so it adds
    /// nothing to the outline, owned or composition lines.
    /// </summary>
    public static bool IsAbsent(CanonicalNode node)
        => node.Types.Contains(Area) && node.Children.Count == 0
           && node.Properties.All(property => IsExcluded(property.Name, node.Frozen));

    /// <summary>
    /// Every mgnl: property except mgnl:template is excluded, so mgnl:lastModified drops out while
    /// mgnl:template stays.
    /// </summary>
    public static bool IsExcluded(string name, bool frozen)
        => Excluded.Contains(name) || (frozen && FrozenOwn.Contains(name))
           || (name.StartsWith("mgnl:", StringComparison.Ordinal) && name is not "mgnl:template");

    public static IReadOnlyList<CanonicalNode> PresentChildren(CanonicalNode parent, bool workspaceRoot)
        => parent.Children.Where(child => !IsHidden(child, workspaceRoot) && !IsAbsent(child)).ToArray();

    // rep: nodes and jcr:system are never children; under the workspace root the
    // ixrovik-mutations bookkeeping node is hidden as well.
    private static bool IsHidden(CanonicalNode child, bool parentIsWorkspaceRoot)
        => child.Name.StartsWith("rep:", StringComparison.Ordinal)
           || child.Name == "jcr:system"
           || (parentIsWorkspaceRoot && child.Name == "ixrovik-mutations");

    private static void AppendOwned(CanonicalNode parent, List<string> records)
    {
        // Positions count only the children that are emitted, so a skipped child leaves no gap and
        // the kept siblings get 0, 1, 2.
        var position = 0;
        foreach (var child in parent.Children)
        {
            if (IsHidden(child, false) || !IsOwned(child) || IsAbsent(child)) continue;
            records.Add(Record(child, child.Name, parent.Identifier, (position++).ToString(CultureInfo.InvariantCulture)));
            // Each kept child's owned subtree follows straight after its own record, which gives
            // pre-order. Children of skipped nodes are never visited.
            AppendOwned(child, records);
        }
    }

    private static void AppendComposition(CanonicalNode parent, List<string> lines)
    {
        var position = 0;
        foreach (var child in parent.Children)
        {
            // Only area or component nodes that are not also pages are emitted. Descent stops at
            // every other child, so the areas inside a nested page stay out.
            if (!(child.Types.Contains(Area) || child.Types.Contains(Component))
                || child.Types.Contains(Page) || IsAbsent(child)) continue;
            // A missing mgnl:template gives an empty tpl= field.
            lines.Add($"c={Escape(child.Identifier)}|p={Escape(parent.Identifier)}|i={position++.ToString(CultureInfo.InvariantCulture)}|t={Escape(child.PrimaryType)}|tpl={Escape(Template(child))}");
            AppendComposition(child, lines);
        }
    }

    private static string Template(CanonicalNode node) => node.Properties.FirstOrDefault(p => p.Name == "mgnl:template")?.Values.FirstOrDefault()?.Text ?? "";

    public static string Record(CanonicalNode node, string name, string parent, string position)
    {
        // Mixins are normalized, de-duplicated and sorted, so their stored order and form do not
        // change the record.
        var mixins = node.MixinTypes.Where(mixin => !ExcludedMixins.Contains(mixin))
            .Select(mixin => mixin.Normalize(NormalizationForm.FormC))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        var record = new StringBuilder().Append("n=").Append(Escape(name)).Append("|p=").Append(Escape(parent))
            .Append("|i=").Append(position).Append("|t=").Append(Escape(node.PrimaryType)).Append("|m=")
            .Append(string.Join(',', mixins.Select(Escape)));
        // Keys are escaped NFC names in ordinal order. Two names that normalize alike keep only
        // the later one.
        var properties = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in node.Properties.Where(p => !IsExcluded(p.Name, node.Frozen)))
        {
            var values = property.Values.Select(v => Escape(Value(property.Type, v)));
            // Multi-valued properties join their values with U+001F after :Type[]=. A single
            // property with no value ends at "=".
            var encoded = ':' + property.Type + (property.Multiple
                ? "[]=" + string.Join('\u001F', values)
                : "=" + values.FirstOrDefault());
            properties[Escape(property.Name.Normalize(NormalizationForm.FormC))] = encoded;
        }
        // The position is appended unescaped, since callers pass digits or "-". A result looks
        // like n=foo|p=-|i=-|t=mgnl:page|m=|title:String=Hi.
        foreach (var (key, encoded) in properties) record.Append('|').Append(key).Append(encoded);
        return record.ToString();
    }

    public static string Value(string type, CanonicalValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Each type gets one spelling. Binary becomes cid:<identity>, or sha256:<hex> of the bytes
        // when there is no identity. Date becomes UTC with milliseconds, and text without an
        // offset is read as UTC. Long and Boolean are reparsed, so "+007" gives "7" and "True"
        // gives "true". A nonzero Decimal loses trailing zeros (1.50 gives 1.5) and zero gives
        // "0". Any other type becomes NFC text, and null becomes empty.
        return type switch
        {
            "Binary" => value.ContentIdentity is { } id ? "cid:" + id
                : "sha256:" + Convert.ToHexStringLower(SHA256.HashData(value.Bytes ?? [])),
            "Date" => DateTimeOffset.Parse(value.Text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal).ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            "Long" => long.Parse(value.Text, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "Boolean" => bool.Parse(value.Text) ? "true" : "false",
            "Decimal" => decimal.Parse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture) is { } n && n != decimal.Zero
                ? (n / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture) : "0",
            _ => (value.Text ?? "").Normalize(NormalizationForm.FormC),
        };
    }

    public static string Escape(string? text)
    {
        // NFC comes first, so composed and decomposed forms escape the same way. Null escapes as
        // empty.
        var normalized = (text ?? "").Normalize(NormalizationForm.FormC);
        // Backslash is escaped too, so a|b becomes a\|b and a\ becomes a\\, and no escaped text
        // can fake a separator.
        return normalized.Aggregate(new StringBuilder(normalized.Length), (sb, c) => sb.Append(c switch
        {
            '\\' => @"\\", '|' => @"\|", '\n' => @"\n", '\r' => @"\r", '\u001F' => @"\x1f", _ => c.ToString(),
        })).ToString();
    }

    // base64url(SHA-256) over each line followed by \n, in UTF-8. The trailing separator
    // keeps a zero-line aspect distinct from a one-empty-line aspect.
    public static string Hash(IEnumerable<string> lines)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var line in lines)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(line));
            hash.AppendData("\n"u8);
        }
        // A 32-byte digest encodes to 43 URL-safe characters without padding.
        return Base64Url.EncodeToString(hash.GetHashAndReset());
    }
}
