using Ixrovik.Operations;

namespace Ixrovik.Globalization
{
    /// <summary>
    /// The language a page is being served in. A scope entered with <see cref="Enter"/> takes precedence;
    /// otherwise the installed <see cref="Source"/> answers.
    /// </summary>
    public static class AmbientLanguage
    {
        private sealed class LanguageScope : AmbientScope<string, LanguageScope>
        {
            public LanguageScope(string languageName) : base(languageName)
            {
            }
        }

        /// <summary>
        /// Where the ambient language comes from when no scope is entered; read on every access.
        /// </summary>
        public static IAmbientLanguageSource? Source { get; set; }

        public static string? Current
        {
            get
            {
                // A scope counts even if it holds null, so an entered blank scope hides the
                // source.
                return Normalize(LanguageScope.HasValue
                    ? LanguageScope.CurrentValue
                    : Source?.Current);
            }
        }

        /// <summary>
        /// Whether an ambient language scope is entered right now.
        /// </summary>
        public static bool IsEntered => LanguageScope.HasValue;

        /// <summary>
        /// The ambient language, or <paramref name="fallback"/> when there is none.
        /// </summary>
        public static string? CurrentOrDefault(string? fallback)
        {
            return Current ?? fallback;
        }

        /// <summary>
        /// A blank name clears the ambient for the scope's duration.
        /// </summary>
        public static System.IDisposable Enter(string? languageName)
        {
            // Blank names become null, so the scope clears the language rather than setting
            // whitespace.
            return new LanguageScope(Normalize(languageName));
        }

        private static string? Normalize(string? name)
        {
            // Whitespace-only names count as no language.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
    }
}
