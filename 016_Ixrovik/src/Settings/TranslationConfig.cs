/*
 * Translation settings whose Clone copies every scalar member and gives the copy its own
 * ExcludedContentTypes list.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public class TranslationConfig
{
    public const int DefaultMaxConcurrentTranslationJobs = 4;

    public TranslationConfig Clone()
    {
        var cloned = (TranslationConfig)MemberwiseClone();
        // Without a new list, the clone and the original would share one list, and edits to it
        // would show in both.
        cloned.ExcludedContentTypes = new List<string>(ExcludedContentTypes);
        return cloned;
    }

    public int MaxConcurrentTranslationJobs { get; set; }

    public int MaxConcurrentJobsPerBatch { get; set; }

    public List<string> ExcludedContentTypes { get; set; } = new List<string>();

    public bool SkipSharedFieldsDuringTranslation { get; set; }

    public bool DisplayCosts { get; set; }
}
