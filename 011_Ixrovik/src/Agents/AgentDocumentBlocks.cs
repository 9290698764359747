/*
 * Finds chart and table blocks embedded in an agent's Markdown or HTML document and reports each
 * block whose JSON body would not display. Find scans the text with one of two regular
 * expressions, chosen by format, and returns the blocks numbered in document order. Validate sends
 * each block to ChartError or TableError by its kind. Each checker parses the body with Parse,
 * walks the schema rules in a fixed order and returns the first failure as a message, or null when
 * the block is acceptable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Ixrovik.Agents;

/// <summary>
/// An agent's documents may hold structured charts and tables. A block's body
/// is JSON in fixed Ixrovik schemas: inside a fenced block in Markdown, or
/// inside a script element in HTML.
/// </summary>
internal static class AgentDocumentBlocks
{
    /// <summary>A fence and an embedded script this check reads.</summary>
    public const string ChartKind = "chart";

    /// <summary>A fence and an embedded script this check reads.</summary>
    public const string TableKind = "table";

    /// <summary>
    /// Limits on block contents; lengths are counts of UTF-16 characters in the parsed JSON
    /// strings.
    /// </summary>
    public const int MaxSeries = 10;
    public const int MaxPoints = 200;
    public const int MaxLabelLength = 80;
    public const int MaxTitleLength = 200;
    public const int MaxColumns = 20;
    public const int MaxRows = 1000;
    public const int MaxCellLength = 500;


    /// <summary>One block, in the order they appear in a document.</summary>
    public sealed class Block
    {
        /// <summary>One-based, in the order they appear in a document.</summary>
        public int Index { get; set; }
        /// <summary>
        /// Kind is the lowercase word captured by the regex, "chart" or "table"; Json is the block
        /// body before any parsing.
        /// </summary>
        public string Kind { get; set; }
        public string Json { get; set; }
    }

    /// <summary>A block whose body can't be shown, and why.</summary>
    [PreserveNames]
    public sealed class Invalid
    {
        /// <summary>
        /// These JSON names fix the shape of the report; Block carries the one-based Index of the
        /// offending block.
        /// </summary>
        [JsonProperty("block")]
        public int Block { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

    }

    /// <summary>
    /// Ordinal comparison makes these names case-sensitive, so "Bar" or "Left" is rejected.
    /// </summary>
    private static readonly HashSet<string> ChartTypes =
        new(["bar", "stackedBar", "line", "area", "pie", "donut"], StringComparer.Ordinal);
    private static readonly HashSet<string> ColumnTypes = new(["text", "number", "date"], StringComparer.Ordinal);
    private static readonly HashSet<string> Aligns = new(["left", "right", "center"], StringComparer.Ordinal);

    /// <summary>
    /// Matches a fenced block indented up to three spaces, with three or more backticks or tildes
    /// and an info string starting ixrovik-chart or ixrovik-table. The lazy body runs to the first
    /// line that has the same indent and repeats the opening fence, optionally followed by more
    /// fence characters. For example, a block opened with four backticks is not closed by a line of
    /// three.
    /// </summary>
    private static readonly Regex MarkdownFence = new(
        @"^(?<indent> {0,3})(?<fence>`{3,}|~{3,})[ \t]*ixrovik-(?<kind>chart|table)\b[^\r\n]*\r?\n(?<body>.*?)^\k<indent>\k<fence>[`~]*[ \t]*$",
        RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a script element whose type attribute, quoted or not, names the chart or table JSON
    /// media type; the lazy body ends at the first closing script tag that follows.
    /// </summary>
    private static readonly Regex HtmlBlock = new(
        @"<script\b[^>]*\btype\s*=\s*[""']?application/vnd\.ixrovik\.(?<kind>chart|table)\+json[""']?[^>]*>(?<body>.*?)</script\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Every chart and table in a document, in order.</summary>
    public static IReadOnlyList<Block> Find(string source, string format)
    {
        // Quick exit: every block marker contains "ixrovik", so text without it has no blocks.
        if (string.IsNullOrEmpty(source) || source.IndexOf("ixrovik", StringComparison.OrdinalIgnoreCase) < 0)
            return Array.Empty<Block>();

        var found = new List<Block>();
        if (format == AgentDocumentFormats.Html)
        {
            // IgnoreCase lets "Chart" match, so the kind is lowercased below; without that,
            // Validate's ordinal check against ChartKind would send it to TableError. The body is
            // HTML-decoded before it is read as JSON.
            foreach (Match match in HtmlBlock.Matches(source))
                found.Add(new Block
                {
                    Index = found.Count + 1,
                    Kind = match.Groups["kind"].Value.ToLowerInvariant(),
                    Json = WebUtility.HtmlDecode(match.Groups["body"].Value)
                });
        }
        else
        {
            foreach (Match match in MarkdownFence.Matches(source))
                found.Add(new Block
                {
                    Index = found.Count + 1,
                    Kind = match.Groups["kind"].Value,
                    Json = match.Groups["body"].Value
                });
        }
        return found;
    }

    /// <summary>Every block whose body can't be shown, and why.</summary>
    public static IReadOnlyList<Invalid> Validate(string source, string format)
    {
        // Any kind other than "chart" is treated as a table; the regexes capture only those two
        // words.
        return Find(source, format)
            .Select(block => (block, error: block.Kind == ChartKind ? ChartError(block.Json) : TableError(block.Json)))
            .Where(entry => entry.error != null)
            .Select(entry => new Invalid { Block = entry.block.Index, Kind = entry.block.Kind, Reason = entry.error })
            .ToList();
    }

    private static JObject Parse(string json, out string error)
    {
        error = null;
        try
        {
            // A blank body is read as the JSON literal null, so it reaches the "not a JSON object"
            // message rather than a reader exception.
            using var reader = new JsonTextReader(new StringReader(string.IsNullOrWhiteSpace(json) ? "null" : json))
            {
                // Keeping date-like strings as plain strings matters: otherwise they would become
                // Date tokens and fail the text checks and the string test in the date-column
                // check.
                DateParseHandling = DateParseHandling.None
            };
            JToken token = JToken.ReadFrom(reader);
            // A second Read after the value detects trailing content. Trailing whitespace makes
            // Read return false, and a trailing comment is allowed.
            if (reader.Read() && reader.TokenType != JsonToken.Comment)
                throw new JsonReaderException("text after the JSON value");
            if (token is JObject obj) return obj;
            error = "the block is not a JSON object";
        }
        catch (JsonException ex)
        {
            error = "the block is not valid JSON (" + AgentDocumentFormats.Quote(ex.Message) + ")";
        }
        return null;
    }

    /// <summary>An optional text property, checked for type and length.</summary>
    private static string OptionalText(JObject spec, string name, int max)
    {
        var value = spec[name];
        // Returns an error message, not the text: null means the property is absent, null, or a
        // string within the limit.
        if (value == null || value.Type == JTokenType.Null) return null;
        if (value.Type != JTokenType.String) return "\"" + name + "\" must be text";
        return value.ToString().Length > max ? $"\"{name}\" is longer than {max} characters" : null;
    }

    /// <summary>Why a chart body won't show, or null when it will.</summary>
    public static string ChartError(string json)
    {
        JObject spec = Parse(json, out string error);
        if (spec == null) return error;

        // A missing or non-string type yields null and fails the set test on the next line.
        string type = spec["type"]?.Type == JTokenType.String ? (string)spec["type"] : null;
        if (type == null || !ChartTypes.Contains(type))
            return "\"type\" must be one of bar, stackedBar, line, area, pie, donut";
        // Title must be a non-blank string here, so the OptionalText call that follows only checks
        // its length.
        if (spec["title"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)spec["title"]))
            return "\"title\" is required";
        string tooLong = OptionalText(spec, "title", MaxTitleLength)
            ?? OptionalText(spec, "description", MaxRows)
            ?? OptionalText(spec, "xLabel", MaxLabelLength)
            ?? OptionalText(spec, "yLabel", MaxLabelLength)
            ?? OptionalText(spec, "unit", MaxColumns);
        if (tooLong != null) return tooLong;

        var orientation = spec["orientation"];
        if (orientation != null && orientation.Type != JTokenType.Null
            && (orientation.Type != JTokenType.String || ((string)orientation != "vertical" && (string)orientation != "horizontal")))
            return "\"orientation\" must be vertical or horizontal";

        // Categories are the x-axis or slice labels, from 1 to 200 of them. Strings and numbers
        // are both accepted, so booleans, nulls and objects fail the check that follows.
        if (spec["categories"] is not JArray categories || categories.Count == 0)
            return "\"categories\" must be a list of labels";
        if (categories.Count > MaxPoints) return $"a chart has at most {MaxPoints} categories";
        if (categories.Any(label => label.Type != JTokenType.String && label.Type != JTokenType.Integer && label.Type != JTokenType.Float))
            return "every category must be a label";
        // Numbers are measured by their text form, so 2024 counts as four characters.
        if (categories.Any(label => label.ToString().Length > MaxLabelLength))
            return $"a category label is longer than {MaxLabelLength} characters";

        if (spec["series"] is not JArray series || series.Count == 0)
            return "\"series\" must be a list of {name, values}";
        if (series.Count > MaxSeries) return $"a chart has at most {MaxSeries} series";
        // Pie and donut charts need one series of non-negative values with a positive sum. For
        // example, [0, 0] fails the sum check at the end, and [3, -1] fails earlier on the
        // negative value.
        bool proportional = type is "pie" or "donut";
        if (proportional && series.Count != 1) return "a " + type + " chart has exactly one series";

        for (int s = 0; s < series.Count; s++)
        {
            if (series[s] is not JObject entry) return $"series {s + 1} is not an object";
            if (entry["name"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)entry["name"]))
                return $"series {s + 1} has no name";
            if (((string)entry["name"]).Length > MaxLabelLength) return $"series {s + 1}'s name is longer than {MaxLabelLength} characters";
            if (entry["values"] is not JArray values) return $"series {s + 1} has no values";
            // Every series needs exactly one value per category; with 3 categories, a series of 2
            // values is reported as "2 values for 3 categories".
            if (values.Count != categories.Count)
                return $"series {s + 1} has {values.Count} values for {categories.Count} categories";
            foreach (JToken value in values)
            {
                if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
                    return $"series {s + 1} has a value that is not a number";
                double number = (double)value;
                // Float tokens can carry NaN or Infinity, and neither can be plotted, so both are
                // rejected here.
                if (double.IsNaN(number) || double.IsInfinity(number))
                    return $"series {s + 1} has a value that is not a number";
                if (proportional && number < 0) return "a " + type + " chart has no negative values";
            }
        }
        // Safe to sum directly: the loop above has already proved this array holds only finite
        // numbers.
        if (proportional && series[0]["values"].Sum(value => (double)value) <= 0)
            return "a " + type + " chart needs a value above 0";
        return null;
    }

    /// <summary>Why a table body won't show, or null when it will.</summary>
    public static string TableError(string json)
    {
        JObject spec = Parse(json, out string error);
        if (spec == null) return error;

        string caption = OptionalText(spec, "caption", MaxTitleLength);
        if (caption != null) return caption;
        // Each flag may be absent, null, or a JSON boolean; the string "true" is rejected.
        foreach (string flag in new[] { "sortable", "filter" })
        {
            var value = spec[flag];
            if (value != null && value.Type != JTokenType.Null && value.Type != JTokenType.Boolean)
                return "\"" + flag + "\" must be true or false";
        }

        if (spec["columns"] is not JArray columns || columns.Count == 0)
            return "\"columns\" must be a list of {key, label, type}";
        if (columns.Count > MaxColumns) return $"a table has at most {MaxColumns} columns";
        // Parallel lists indexed by column position; the row checks below use them to map each
        // cell to its key and type.
        var keys = new List<string>();
        var types = new List<string>();
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i] is not JObject column) return $"column {i + 1} is not an object";
            string key = column["key"]?.Type == JTokenType.String ? (string)column["key"] : null;
            if (string.IsNullOrWhiteSpace(key)) return $"column {i + 1} has no key";
            // Key comparison is case-sensitive, so "Name" and "name" count as different keys.
            if (keys.Contains(key)) return "column key \"" + AgentDocumentFormats.Quote(key) + "\" is used twice";
            // A label must be a string of at most 80 characters; an empty string passes.
            if (column["label"]?.Type != JTokenType.String || ((string)column["label"]).Length > MaxLabelLength)
                return $"column {i + 1} needs a label of at most {MaxLabelLength} characters";
            // A type that is absent or not a string falls back to "text".
            string type = column["type"]?.Type == JTokenType.String ? (string)column["type"] : "text";
            if (!ColumnTypes.Contains(type)) return $"column {i + 1}'s type must be text, number or date";
            var align = column["align"];
            if (align != null && align.Type != JTokenType.Null && (align.Type != JTokenType.String || !Aligns.Contains((string)align)))
                return $"column {i + 1}'s align must be left, right or center";
            keys.Add(key);
            types.Add(type);
        }

        // An empty rows list is valid and gives a table with headers only.
        if (spec["rows"] is not JArray rows) return "\"rows\" must be a list";
        if (rows.Count > MaxRows) return $"a table has at most {MaxRows} rows";
        for (int row = 0; row < rows.Count; row++)
        {
            JToken item = rows[row];
            // A list row is padded with nulls to the column count; with 3 columns, [1, 2] becomes
            // [1, 2, null], and [1, 2, 3, 4] is rejected. An object row is read by column key, so
            // missing keys become null and extra properties are ignored.
            var cells = item is JArray list
                ? list.Count <= keys.Count ? keys.Select((_, at) => at < list.Count ? list[at] : null).ToList() : null
                : item is JObject record ? keys.Select(key => record[key]).ToList() : null;
            if (cells == null) return $"row {row + 1} is neither an object by column key nor a list of at most {keys.Count} cells";
            for (int cell = 0; cell < cells.Count; cell++)
            {
                JToken value = cells[cell];
                // A null or missing cell skips every check that follows, including the type
                // checks.
                if (value == null || value.Type == JTokenType.Null) continue;
                if (value.Type is JTokenType.Array or JTokenType.Object)
                    return $"row {row + 1}, column \"{AgentDocumentFormats.Quote(keys[cell])}\" holds a list or an object";
                // Number columns take only JSON numbers; the string "5" fails here.
                if (types[cell] == "number" && value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
                    return $"row {row + 1}, column \"{AgentDocumentFormats.Quote(keys[cell])}\" is not a number";
                // Dates must be strings that DateTime parses under the invariant culture; the
                // parsed value itself is discarded.
                if (types[cell] == "date" && (value.Type != JTokenType.String || !DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)))
                    return $"row {row + 1}, column \"{AgentDocumentFormats.Quote(keys[cell])}\" is not a date";
                // Text is measured as the raw string, and numbers and booleans by their text form.
                if (value.ToString().Length > MaxCellLength)
                    return $"row {row + 1}, column \"{AgentDocumentFormats.Quote(keys[cell])}\" is longer than {MaxCellLength} characters";
            }
        }
        return null;
    }
}
