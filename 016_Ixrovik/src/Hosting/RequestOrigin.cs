using System;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// The origin of the request being served, as the host supplies it. Null when no source is set or the source fails.
    /// </summary>
    public static class RequestOrigin
    {
        public static Func<string?>? Source { get; set; }

        public static string? Current
        {
            get
            {
                try
                {
                    // Any exception from the source is swallowed and reported as no origin.
                    return Source?.Invoke();
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
