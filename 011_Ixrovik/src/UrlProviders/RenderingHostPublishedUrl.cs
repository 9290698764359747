using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.UrlProviders
{
    /// The page's app URL as its rendering host will serve it — the selection's public origin plus
    /// the page's path under the host's route.
    ///
    /// Right or silent, never a wrong guess: a page the host cannot address gets no app URL at all
    /// rather than a fabricated one.
    ///
    /// A missing route or route value → `null` plus a warning naming what is missing.
    public static class RenderingHostPublishedUrl
    {
        /// The source the entry is labelled with on the selection.
        public const string Source = "rendering-host";

        public static string Of(
            EditingHostSelection selection, ContentRef page, List<string> warnings)
        {
            return Of(selection, page, key => BaseEditUrlProvider.PageFieldValue(page, key), warnings);
        }

        /// Same, with the page's field values supplied by the caller; a route's `{language}` is the page's own language.
        internal static string Of(
            EditingHostSelection selection, ContentRef page, Func<string, string> fieldValue, List<string> warnings)
        {
            // No public origin means nothing to report, so no warning is added in that case.
            if (selection == null || page == null || string.IsNullOrWhiteSpace(selection.PublicOrigin))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(selection.Route))
            {
                // A public origin states WHERE; the route states WHICH PATH. Without it the page's public
                // address is unknown.
                warnings?.Add(
                    "The rendering host '" + selection.Name + "' states a public origin but no route, so the page's public address is unknown.");
                return null;
            }

            // Expansion reports the first route token the page has no value for; any such gap
            // gives null rather than a partial path.
            var expansion = RenderingHostRoute.Expand(selection.Route, page.Locale, fieldValue);
            if (expansion.Missing != null)
            {
                warnings?.Add(
                    "The page has no value for '" + expansion.Missing + "', which the rendering host's route names, so its public address is unknown.");
                return null;
            }

            return Ixrovik.PublicSites.PublicOrigin.Join(selection.PublicOrigin, expansion.Path, warnings);
        }
    }
}
