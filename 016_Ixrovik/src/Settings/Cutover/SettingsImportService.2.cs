/*
 * Declares the data shapes used around settings import and cutover: an incoming candidate
 * document, a staged import row with its hashes, state and prior live copy, a verification
 * summary, and an exception that carries an error code.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings.Cutover
{
    public sealed class SettingsImportCandidate
    {
        public Guid Id { get; set; }
        public string Area { get; set; } = string.Empty;
        public string Json { get; set; } = string.Empty;
        public string? SourceHash { get; set; }
    }

    public sealed class SettingsImportRow
    {
        public Guid BatchId { get; set; }
        public Guid Id { get; set; }
        public string Area { get; set; } = string.Empty;
        public string Json { get; set; } = string.Empty;
        public string SourceHash { get; set; } = string.Empty;
        public string DocumentHash { get; set; } = string.Empty;
        public SettingsImportRowState State { get; set; }
        public string? PriorLiveHash { get; set; }
        public string? PriorLiveJson { get; set; }
        public SettingsImportDecision? Decision { get; set; }
        public DateTimeOffset StagedAt { get; set; }
        public DateTimeOffset? PromotedAt { get; set; }
    }

    public sealed class SettingsImportVerification
    {
        public Guid BatchId { get; set; }
        public int Staged { get; set; }
        public int Adopted { get; set; }
        public int Skipped { get; set; }
        public List<string> Collisions { get; set; } = new();
        /// <summary>
        /// Validity depends only on collisions, so the staged, adopted and skipped counts never
        /// affect it.
        /// </summary>
        public bool IsValid => Collisions.Count == 0;
    }

    public sealed class SettingsCutoverException : InvalidOperationException
    {
        public SettingsCutoverException(string code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// This machine-readable code is kept apart from the message, for example
        /// settings-cutover-phase as thrown by SettingsInventoryPrecheckService.
        /// </summary>
        public string Code { get; }
    }
}
