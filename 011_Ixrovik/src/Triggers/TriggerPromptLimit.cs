using System;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// The settings of the trigger prompt limit: at most <see cref="Prompts"/> QueueOnce prompts
    /// per agent, per trigger, in a time window of <see cref="WindowSeconds"/> seconds. A limit
    /// of zero prompts is off — every trigger matching behaves as it always did.
    /// <para>
    /// The window runs on the <b>evaluating</b> node's clock, alignment included (see
    /// <see cref="WindowStartOf"/>).
    /// </para>
    /// </summary>
    public sealed class TriggerPromptLimit
    {
        public const int DefaultPrompts = 10;
        public const int DefaultWindowSeconds = 60;

        public TriggerPromptLimit(int prompts, int windowSeconds)
        {
            // A negative limit is clamped to zero, which turns the limit off. A window of zero or
            // less falls back to 60 s; other windows are clamped to between 5 s and one day.
            Prompts = prompts < 0 ? 0 : prompts;
            WindowSeconds = windowSeconds <= 0
                ? DefaultWindowSeconds
                : Math.Max(5, Math.Min(86400, windowSeconds));
        }

        /// <summary>
        /// The default, until an installation says otherwise.
        /// </summary>
        public static TriggerPromptLimit Default { get; } = new TriggerPromptLimit(DefaultPrompts, DefaultWindowSeconds);

        public int Prompts { get; }
        public int WindowSeconds { get; }

        public bool IsOff => Prompts <= 0;

        /// <summary>The limit of <paramref name="settings"/> — and when no settings are loaded, <see cref="Default"/>.</summary>
        public static TriggerPromptLimit From(Settings.RootSettings settings)
        {
            return settings == null
                ? Default
                : new TriggerPromptLimit(settings.TriggerPromptLimit, settings.TriggerPromptWindowSeconds);
        }

        /// <summary>
        /// The start of the window containing <paramref name="utcNow"/>: the seconds since the Unix
        /// epoch, rounded down to a multiple of the window, so every node computes the same
        /// boundaries.
        /// </summary>
        public DateTime WindowStartOf(DateTime utcNow)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Flooring drops fractions of a second. Example: with a 60 s window, 12:34:56.7 UTC
            // gives 12:34:00. Boundaries are aligned to the epoch, not to the hour, for windows
            // such as 7 s.
            var seconds = (long) Math.Floor((utcNow - epoch).TotalSeconds);
            // A utcNow before 1970 gives a negative remainder, and the window start rounds up
            // instead of down.
            return epoch.AddSeconds(seconds - (seconds % WindowSeconds));
        }
    }
}
