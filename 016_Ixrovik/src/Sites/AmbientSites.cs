using System;
using System.Collections.Generic;

namespace Ixrovik.Sites;

/// <summary>
/// Static coordinator that exposes the current site catalog. The host bootstrap must install a catalog
/// after configuration is loaded; until then all lookups return safe empty/no-op behavior.
/// </summary>
public static class AmbientSites
{
    /// <summary>
    /// Process-global catalog. Replaced once at host startup with the config-driven implementation.
    /// </summary>
    public static ISiteCatalog Catalog { get; set; } = EmptySiteCatalog.Instance;

    /// <summary>
    /// Each member reads Catalog at call time, so replacing Catalog affects later calls
    /// immediately.
    /// </summary>
    public static IReadOnlyList<SiteDescriptor> All => Catalog.All;

    public static SiteDescriptor? GetByName(string? name) => Catalog.GetByName(name);

    /// <summary>
    /// Stays null until a catalog is installed, which callers must handle.
    /// </summary>
    public static SiteDescriptor? Current => Catalog.Current;

    /// <summary>Scoped override of the current site.</summary>
    public static IDisposable Enter(SiteDescriptor site) => Catalog.Enter(site);

    /// <summary>Resets to the empty default.</summary>
    public static void ResetCatalog() => Catalog = EmptySiteCatalog.Instance;

    /// <summary>True while the host has not yet installed a real catalog.</summary>
    public static bool IsEmpty => ReferenceEquals(Catalog, EmptySiteCatalog.Instance);

    /// <summary>
    /// The null catalog. Always answers no sites.
    /// </summary>
    private sealed class EmptySiteCatalog : ISiteCatalog
    {
        /// <summary>
        /// IsEmpty compares by reference against this single instance, so no other instance may be
        /// created.
        /// </summary>
        public static readonly EmptySiteCatalog Instance = new EmptySiteCatalog();
        private static readonly IDisposable NoOp = new NoOpScope();

        public IReadOnlyList<SiteDescriptor> All => Array.Empty<SiteDescriptor>();

        public SiteDescriptor? GetByName(string? name) => null;

        public SiteDescriptor? Current => null;

        /// <summary>
        /// Entering any site here is a no-op, and Current stays null inside the scope.
        /// </summary>
        public IDisposable Enter(SiteDescriptor site) => NoOp;

        private sealed class NoOpScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
