using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp;
using Ixrovik.Security;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// What an approval is given for: the tool, its resolved configuration and its
    /// complete arguments, the targets that arguments name, the execution identity,
    /// and the call being decided. Every element changes the computed value, so an
    /// approval is one decision rather than a blanket grant.
    /// </summary>
    public sealed class AutoActionIdentity
    {
        public string ToolName { get; set; }
        public string FunctionName { get; set; }
        /// <summary>The resolved tool configuration, which shapes what the call does.</summary>
        public string ToolConfiguration { get; set; }
        /// <summary>The complete arguments as the tool will be given them.</summary>
        public string Arguments { get; set; }
        /// <summary>The identities the arguments name; order-insensitive.</summary>
        public IEnumerable<string> TargetIds { get; set; }
        /// <summary>The identity whose authority the call exercises.</summary>
        public string ExecutionIdentity { get; set; }
        /// <summary>The model call this decision came from.</summary>
        public string CallId { get; set; }
        /// <summary>The conversation message carrying the call.</summary>
        public string MessageId { get; set; }
        /// <summary>The parallel batch the call belongs to.</summary>
        public string BatchId { get; set; }
    }

    /// <summary>
    /// Canonical action fingerprint for a proposed automatic tool-call approval.
    /// Versioned "v1" object containing the tool, resolved configuration, parsed
    /// argument JSON, normalized target IDs, execution identity, and call/message/batch
    /// IDs; serialized through the MCP canonical JSON rules and hashed with SHA-256.
    /// </summary>
    public static class AutoActionFingerprint
    {
        private static readonly JsonLoadSettings StrictLoad = new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Ignore
        };

        /// <summary>
        /// Parses proposed arguments strictly: a duplicated property is an error rather
        /// than a silent overwrite, and text after the object is refused. An empty string
        /// is the empty object, the MCP reading.
        /// </summary>
        public static bool TryParseArguments(string arguments, out JObject parsed, out string error)
        {
            // Both out values are reset first, so a failure leaves parsed null.
            parsed = null;
            error = null;
            if (string.IsNullOrWhiteSpace(arguments))
            {
                // Blank or whitespace input gives an empty object, so "" and "{}" produce the same
                // fingerprint.
                parsed = new JObject();
                return true;
            }

            try
            {
                // Date strings stay strings and numbers are read as decimal, so values are not
                // reshaped before hashing; for example "2020-01-01" is not turned into a date.
                using (var reader = new JsonTextReader(new StringReader(arguments)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                {
                    // A repeated property throws a JsonReaderException, which the catch below
                    // reports as invalid JSON.
                    var token = JToken.ReadFrom(reader, StrictLoad);
                    // A trailing comment is skipped, but any other token after the first value
                    // fails; for example "{} {}" is refused.
                    if (reader.Read() && reader.TokenType != JsonToken.Comment)
                    {
                        error = "The arguments contain text after the JSON object.";
                        return false;
                    }
                    // Valid JSON that is not an object, such as [1] or 5, is refused.
                    parsed = token as JObject;
                    if (parsed == null)
                    {
                        error = "The arguments are not a JSON object.";
                        return false;
                    }
                    return true;
                }
            }
            catch (JsonException exception)
            {
                error = "The arguments are not valid JSON: " + exception.Message;
                return false;
            }
        }

        public static bool TryCompute(AutoActionIdentity identity, out string fingerprint, out string error)
        {
            fingerprint = null;
            // A null identity is refused and never hashed as an empty one.
            if (identity == null)
            {
                error = "No action to bind.";
                return false;
            }
            if (!TryParseArguments(identity.Arguments, out var parsed, out error))
                return false;

            // Null fields become "", so null and empty give the same fingerprint. Changing any key
            // or "v" changes every fingerprint and makes recorded ones stop matching.
            var document = new JObject
            {
                ["v"] = 1,
                ["tool"] = identity.ToolName ?? string.Empty,
                ["function"] = identity.FunctionName ?? string.Empty,
                ["configuration"] = identity.ToolConfiguration ?? string.Empty,
                ["arguments"] = parsed,
                ["targets"] = new JArray(
                    (identity.TargetIds ?? Enumerable.Empty<string>())
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Select(id => id.Trim().ToUpperInvariant())
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(id => id, StringComparer.Ordinal)),
                ["identity"] = (identity.ExecutionIdentity ?? string.Empty).Trim().ToLowerInvariant(),
                ["call"] = identity.CallId ?? string.Empty,
                ["message"] = identity.MessageId ?? string.Empty,
                ["batch"] = identity.BatchId ?? string.Empty
            };

            // Canonical serialization makes the order properties were added irrelevant to the
            // hash.
            fingerprint = SignedTokenHelper.Sha256Hex(CanonicalJson.Canonicalize(document));
            return true;
        }

        /// <summary>
        /// The freeze-and-match check: a recomputation equal to the recorded value, under
        /// identical inputs and environment. A call without a fingerprint is not
        /// approved by this check — the caller decides what an empty binding allows.
        /// </summary>
        public static bool Matches(string expected, AutoActionIdentity identity)
            => !string.IsNullOrEmpty(expected)
               && TryCompute(identity, out var recomputed, out _)
               && string.Equals(expected, recomputed, StringComparison.Ordinal);

        /// <summary>
        /// Whether a recomputation equals a value frozen before execution while accepting
        /// the unique item ID later reported for a create target. The frozen value must also
        /// contain the same number of targets in the same positions: any other identifier
        /// substitution still fails. Any later approval or routing identity field must
        /// remain exact.
        /// </summary>
        public static bool MatchesAllowingCreatedTargets(string expected, IReadOnlyList<string> frozenTargetIds, AutoActionIdentity identity, string missingPrefix)
        {
            // The exact match is tried first; the substitution below is only a fallback.
            if (Matches(expected, identity))
                return true;
            // Without a prefix or frozen targets, nothing can be substituted.
            if (identity == null || frozenTargetIds == null || string.IsNullOrEmpty(missingPrefix))
                return false;

            var current = (identity.TargetIds ?? Enumerable.Empty<string>()).ToList();
            // The counts must be equal, because targets are compared by position.
            if (current.Count != frozenTargetIds.Count)
                return false;

            var resolved = new List<string>(current.Count);
            for (var index = 0; index < current.Count; index++)
            {
                var frozen = frozenTargetIds[index] ?? string.Empty;
                var recomputed = current[index] ?? string.Empty;
                // A frozen target that starts with the prefix may be filled by an ID that does
                // not. For example, with prefix "new:", frozen "new:1" against current "ABC"
                // hashes as "new:1".
                var allow = frozen.StartsWith(missingPrefix, StringComparison.Ordinal)
                            && !recomputed.StartsWith(missingPrefix, StringComparison.Ordinal);
                resolved.Add(allow ? frozen : recomputed);
            }

            // Every other field is copied unchanged, so only the substituted targets may differ.
            return Matches(expected, new AutoActionIdentity
            {
                ToolName = identity.ToolName,
                FunctionName = identity.FunctionName,
                ToolConfiguration = identity.ToolConfiguration,
                Arguments = identity.Arguments,
                TargetIds = resolved,
                ExecutionIdentity = identity.ExecutionIdentity,
                CallId = identity.CallId,
                MessageId = identity.MessageId,
                BatchId = identity.BatchId
            });
        }
    }
}
