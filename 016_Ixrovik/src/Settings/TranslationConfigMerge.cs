/*
 * Merges partial translation settings in two steps. Overlay folds an incoming patch into the
 * stored one member by member, and Apply lays a patch over a defaults object to produce a full
 * TranslationConfig. Each patch member is omitted from System.Text.Json output while it holds the
 * default PatchValue.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

/// <summary>
/// A partial <see cref="TranslationConfig"/>: one optional member per setting, unspecified until set, and merged
/// over the defaults on every read.
/// </summary>
public class TranslationConfigPatch
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> MaxConcurrentTranslationJobs { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> MaxConcurrentJobsPerBatch { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<List<string>> ExcludedContentTypes { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> SkipSharedFieldsDuringTranslation { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> DisplayCosts { get; set; }
}

public static class TranslationConfigMerge
{
    public static TranslationConfig Apply(TranslationConfig defaults, TranslationConfigPatch? overrides)
    {
        // Working on a clone leaves defaults untouched; with a null patch, the clone is returned
        // as is.
        var result = defaults.Clone();
        if (overrides == null)
            return result;

        // A scalar overrides only when the patch's Value is non-null; otherwise the default's
        // value stays. E.g. a default of 0 with a patch Value of 8 yields 8.
        if (overrides.MaxConcurrentTranslationJobs.Value.HasValue)
            result.MaxConcurrentTranslationJobs = overrides.MaxConcurrentTranslationJobs.Value.Value;
        if (overrides.MaxConcurrentJobsPerBatch.Value.HasValue)
            result.MaxConcurrentJobsPerBatch = overrides.MaxConcurrentJobsPerBatch.Value.Value;
        if (overrides.SkipSharedFieldsDuringTranslation.Value.HasValue)
            result.SkipSharedFieldsDuringTranslation = overrides.SkipSharedFieldsDuringTranslation.Value.Value;
        if (overrides.DisplayCosts.Value.HasValue)
            result.DisplayCosts = overrides.DisplayCosts.Value.Value;
        // The list is copied so the result does not share the patch's list. A null Value keeps the
        // list copied from the defaults.
        if (overrides.ExcludedContentTypes.Value != null)
            result.ExcludedContentTypes = new List<string>(overrides.ExcludedContentTypes.Value);

        return result;
    }

    /// <summary>
    /// Folds one settings write into what is stored, member by member: an unspecified member keeps the stored
    /// value, a cleared one becomes unspecified, and any other replaces it.
    /// </summary>
    public static TranslationConfigPatch Overlay(TranslationConfigPatch? stored, TranslationConfigPatch update)
    {
        // A null stored patch is replaced by a fresh one, so only the update's specified members
        // carry through.
        var current = stored ?? new TranslationConfigPatch();
        return new TranslationConfigPatch
        {
            MaxConcurrentTranslationJobs = Fold(current.MaxConcurrentTranslationJobs, update.MaxConcurrentTranslationJobs),
            MaxConcurrentJobsPerBatch = Fold(current.MaxConcurrentJobsPerBatch, update.MaxConcurrentJobsPerBatch),
            SkipSharedFieldsDuringTranslation = Fold(current.SkipSharedFieldsDuringTranslation, update.SkipSharedFieldsDuringTranslation),
            DisplayCosts = Fold(current.DisplayCosts, update.DisplayCosts),
            ExcludedContentTypes = Fold(current.ExcludedContentTypes, update.ExcludedContentTypes)
        };
    }

    private static PatchValue<T> Fold<T>(PatchValue<T> stored, PatchValue<T> update)
    {
        if (!update.IsSpecified)
            return stored;
        // E.g. with stored 6, an update of 8 stores 8, a clear stores Unspecified, and an
        // unspecified update keeps 6.
        return update.IsClear ? PatchValue<T>.Unspecified : update;
    }
}
