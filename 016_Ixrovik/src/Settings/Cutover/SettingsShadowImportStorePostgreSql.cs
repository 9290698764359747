/*
 * Holds two internal record shapes: one pairs a settings id and area with a revision and hash, and
 * the other pairs them with a document hash, an optional prior live hash and an import row state.
 */
using System;
using System.Text.Json;

namespace Ixrovik.Settings.Cutover
{
    internal sealed class SettingsBaselineEntry
    {
        public Guid Id { get; set; }
        public string Area { get; set; } = string.Empty;
        public int Revision { get; set; }
        public string Hash { get; set; } = string.Empty;
    }

    internal sealed class SettingsPromotedEntry
    {
        public Guid Id { get; set; }
        public string Area { get; set; } = string.Empty;
        public string DocumentHash { get; set; } = string.Empty;
        public string? PriorLiveHash { get; set; }
        public SettingsImportRowState State { get; set; }
    }
}
