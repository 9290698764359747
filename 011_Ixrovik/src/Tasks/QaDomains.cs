using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public sealed class QaPage
    {
        public Guid SubgoalId { get; set; }
        public string? TargetStore { get; set; }
        public Guid TargetItemId { get; set; }
        public string? Language { get; set; }
        public string? Label { get; set; }
    }
    /// <summary>Result of freezing a page set into domain rows (Stream 09 source freeze)</summary>
    public sealed class QaDomainSet
    {
        public List<QaCheckResult> Domains { get; } = new List<QaCheckResult>();
        public List<QaPage> Pages { get; } = new List<QaPage>();
        /// <summary>
        /// Human-readable messages for pages that were skipped or rejected while building.
        /// </summary>
        public List<string> Diagnostics { get; } = new List<String>();
        /// <summary>Rows whose subject identity cannot be trusted, so they may not execute</summary>
        public HashSet<string> RejectedDomainKeys { get; } = new HashSet<String>(StringComparer.Ordinal);
        public string? ConfigurationFingerprint { get; set; }
        public string? ScopeSubject { get; set; }
        public string? MembershipHash { get; set; }
    }
    public static class QaDomains
    {
        public const string ScopeSubjectPrefix = "scope:";
        /// <summary>
        /// The "D" format gives the lowercase hyphenated GUID, so the comparisons against this key
        /// stay exact under the ordinal string rules used below.
        /// </summary>
        public static string ScopeSubject(Guid goalId) => ScopeSubjectPrefix + goalId.ToString("D");
        /// <summary>A stored "scope:<guid>" that is not this goal's own scope marker.
        /// Never resurrect such a row silently; it is a conflict until a person adopts it
        /// (SPEC.md 16 QA row ownership; Stream 09)</summary>
        public static bool IsLegacyScopeSubject(string? subjectKey, Guid goalId) =>
            subjectKey != null && subjectKey.StartsWith(ScopeSubjectPrefix, StringComparison.Ordinal) &&
            !string.Equals(subjectKey, ScopeSubject(goalId), StringComparison.Ordinal);
        /// <summary>The content subject key of a page, derived from its validated coordinate</summary>
        public static string PageSubject(string store, Guid targetItemId, string language)
        {
            // Reuse the shared validator intentionally (SPEC.md 14.1): one set of coordinate rules
            // across the public API, workflow seeding and QA's freeze
            TaskContentCoordinates.Validate(store, targetItemId, language);
            // The key is a versioned hash of store, item id and language, so the same page in two
            // languages yields two subjects.
            return "content-v1:" + IssueLifecycle.Hash(store, targetItemId.ToString("D"), language);
        }
        /// <summary>The goal's evaluation inputs, compiled from its targetScope. Unresolved
        /// inputs are the throw, with guidance naming the command that resolves them (SPEC.md
        /// 16.7, 16.8). Language comes only from the goal's own declarations.</summary>
        public static QaEvaluationInputs ParseInputs(string? targetScopeJson)
        {
            const string Guidance = "Set the goal's evaluation inputs first: update-goal targetScope {coordinateVersion:1, rootStore, rootId, language, sourceLanguage}";
            JObject? o;
            if (string.IsNullOrWhiteSpace(targetScopeJson))
                throw new ArgumentException(Guidance);
            // Malformed JSON and JSON that is not an object both end in the same guidance error.
            try { o = JToken.Parse(targetScopeJson!) as JObject; }
            catch (Exception) { o = null; }
            if (o == null)
                throw new ArgumentException(Guidance);
            // The version must be the JSON integer 1; the string "1" or 1.0 is rejected.
            if (o["coordinateVersion"]?.Type != JTokenType.Integer || o["coordinateVersion"]!.ToString() != "1")
                throw new ArgumentException(Guidance);
            // root identity
            if (o["rootStore"] is JToken rs && rs.Type != JTokenType.Null && rs.Type != JTokenType.String)
                throw new ArgumentException("targetScope.rootStore must be an exact store string");
            var inputs = new QaEvaluationInputs
            {
                CoordinateVersion = 1,
                RootStore = o["rootStore"]?.Type == JTokenType.String ? (string?)o["rootStore"] : null,
                Language = Code(o["language"]),
                SourceLanguage = Code(o["sourceLanguage"])
            };
            if (o["rootId"] is JToken ri && ri.Type != JTokenType.Null)
            {
                // A non-string rootId, such as a number, is treated like a blank value and
                // rejected as not a GUID.
                var rawId = ri.Type == JTokenType.String ? (string?)ri : null;
                if (string.IsNullOrWhiteSpace(rawId) || !Guid.TryParse(rawId, out var id))
                    throw new ArgumentException("targetScope.rootId must be a GUID");
                inputs.RootId = id;
            }
            // Both language fields are required even when no root coordinate is given.
            if (inputs.Language == null || inputs.SourceLanguage == null)
                throw new ArgumentException(Guidance);
            // The same rule the root-coordinate validator applies everywhere else: both halves or
            // neither, and a present coordinate checked in full before any of its axes is used
            if (inputs.RootId != null) TaskContentCoordinates.Validate(inputs.RootStore, inputs.RootId.Value, inputs.Language);
            else if (inputs.RootStore != null) throw new ArgumentException("rootStore requires rootId");
            return inputs;
        }
        /// <summary>Language codes are validated as plain codes, never as paths (SPEC.md 9.2)</summary>
        private static string? Code(JToken? token)
        {
            // A missing, non-string or empty value counts as absent, and ParseInputs then rejects
            // the goal for lacking a language.
            var v = token?.Type == JTokenType.String ? (string?)token : null;
            if (string.IsNullOrEmpty(v)) return null;
            // Only letters, digits, hyphen and underscore are allowed, up to 50 characters, so
            // separators such as slash or dot never pass.
            if (v!.Length > 50 || !v.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                throw new ArgumentException("targetScope language codes must be plain language codes such as de-DE");
            return v;
        }
        /// <summary>Freezes a page set into domain rows: one scope row per scope check plus one
        /// page-level row per check and distinct page subject. Pure function; the actor persists the result.</summary>
        public static QaDomainSet Build(Guid goalId, QaEvaluationInputs inputs, IEnumerable<QaPage> pages,
            IEnumerable<QaCheckDefinition> checks)
        {
            // A null page list or check list is read as empty, but missing inputs throw.
            if (inputs == null) throw new ArgumentException("Evaluation inputs are required");
            var set = new QaDomainSet { ScopeSubject = ScopeSubject(goalId) };
            // checksetFingerprintParts 1-5 of SPEC.md 9.4; configurationFingerprint is their
            // canonical snapshot hash and the domain key = hash(checkKey, subjectKey) (SPEC.md 9.3)
            var inputsHash = inputs.Hash();
            // Disabled and null checks are dropped; ordering by SortOrder then ordinal key makes
            // the fingerprint independent of the input order.
            var checkList = (checks ?? Enumerable.Empty<QaCheckDefinition>())
                .Where(c => c != null && !c.Disabled).OrderBy(c => c.SortOrder).ThenBy(c => c.Key,
                StringComparer.Ordinal).ToList();
            set.ConfigurationFingerprint = IssueLifecycle.Hash(
                new[] { inputsHash }.Concat(checkList.Select(c => QaCheckFingerprint.Calculate(c, null, null))).ToArray());
            var buckets = new Dictionary<string, List<QaPage>>(StringComparer.Ordinal);
            // Pages are visited by subgoal id, so within a duplicate bucket the first page is
            // always the lowest subgoal id, and that page supplies the row's coordinate and label.
            foreach (var p in (pages ?? Enumerable.Empty<QaPage>()).OrderBy(p => p.SubgoalId))
            {
                string subject;
                // A page whose coordinate fails validation is left out of both the buckets and the
                // page list, and only a diagnostic records it.
                try { subject = PageSubject(p.TargetStore!, p.TargetItemId, p.Language!); }
                catch (ArgumentException) { set.Diagnostics.Add($"Subgoal {p.SubgoalId} has an unresolved content coordinate; QA cannot execute it"); continue; }
                if (!buckets.TryGetValue(subject, out var bucket)) buckets[subject] = bucket = new List<QaPage>();
                bucket.Add(p); set.Pages.Add(p);
            }
            var badSubjects = new HashSet<string>(StringComparer.Ordinal);
            // A duplicated subject still produces its rows, but they are rejected, so neither
            // subgoal silently wins.
            foreach (var duplicate in buckets.Where(b => b.Value.Count > 1))
            {
                badSubjects.Add(duplicate.Key);
                set.Diagnostics.Add("Duplicate page subject " + duplicate.Key + " on subgoals " +
                    string.Join(", ", duplicate.Value.Select(p => p.SubgoalId.ToString("D"))) +
                    "; skip the extra subgoals before checking this page");
            }
            // The membership marker binds the page-set membership, never target content (SPEC.md 9.3-9.4)
            var subjects = buckets.Keys.OrderBy(s => s, StringComparer.Ordinal).ToList();
            // The membership hash covers each distinct subject once, in ordinal order, so
            // duplicate or reordered pages leave it unchanged.
            set.MembershipHash = IssueLifecycle.Hash(subjects.ToArray());
            // Scope rows fold the membership hash into their fingerprint, so adding or removing a
            // page changes a scope row's fingerprint but not a page row's.
            var configurationInputs = IssueLifecycle.Hash(inputsHash, set.MembershipHash);
            foreach (var check in checkList)
                if (check.TargetMode == "Scope")
                {
                    var subject = set.ScopeSubject;
                    set.Domains.Add(new QaCheckResult
                    {
                        CoordinateVersion = 1, GoalId = goalId,
                        DomainKey = IssueLifecycle.Hash(check.Key, subject),
                        CheckKey = check.Key, SubjectType = "Local", SubjectKey = subject,
                        SubjectLabel = "Scope", Definition = check, Inputs = inputs,
                        Fingerprint = QaCheckFingerprint.Calculate(check, configurationInputs, subject)
                    });
                    // A page with an unresolved coordinate rejects the scope row, so the scope
                    // renders unresolved instead of being judged on an incomplete page set
                    if (set.Diagnostics.Any(d => d.Contains("unresolved content coordinate")))
                        set.RejectedDomainKeys.Add(set.Domains.Last().DomainKey);
                }
                else
                    foreach (var bucket in buckets)
                    {
                        // Every bucket holds at least one page, so index 0 is always present.
                        var subject = bucket.Key; var first = bucket.Value[0];
                        var row = new QaCheckResult
                        {
                            CoordinateVersion = 1, GoalId = goalId,
                            DomainKey = IssueLifecycle.Hash(check.Key, subject),
                            CheckKey = check.Key, SubgoalId = first.SubgoalId,
                            SubjectType = "ContentItem", SubjectKey = subject,
                            TargetStore = first.TargetStore, TargetItemId = first.TargetItemId,
                            Language = first.Language, SubjectLabel = first.Label,
                            Definition = check, Inputs = inputs,
                            Fingerprint = QaCheckFingerprint.Calculate(check, inputsHash, subject)
                        };
                        if (badSubjects.Contains(subject))
                        {
                            row.Diagnostics.Add("Duplicate page subject; resolve the subgoals before checking");
                            set.RejectedDomainKeys.Add(row.DomainKey);
                        }
                        set.Domains.Add(row);
                    }
            return set;
        }
    }
}
