/*
 * Serves a fixed list of configured sites and resolves the current one in order: a site pushed
 * with Enter, then whatever the optional bridge resolves, then the site named by the default name.
 * Enter pushes a Frame onto the ambient scope and, when a bridge exists, asks it to mirror the
 * site. Disposing the returned scope releases the mirror first and then the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;

namespace Ixrovik.Sites;

/// <summary>
/// Projects all configured sites from Kernel's non-closing Operation ambient scope while retaining
/// the existing presentation and rendering bridge behavior.
/// </summary>
public sealed class ConfigSiteCatalog : ISiteCatalog
{
    private readonly List<SiteDescriptor> _sites;
    private readonly string? _defaultSiteName;
    private readonly ISiteBridge? _bridge;

    public ConfigSiteCatalog(IEnumerable<SiteDescriptor> sites, string? defaultSiteName = "shell", ISiteBridge? bridge = null)
    {
        if (sites == null) throw new ArgumentNullException(nameof(sites));
        // Null entries are skipped so lookups never dereference a null site; duplicate names are
        // kept, and GetByName returns the first match ignoring case.
        _sites = new List<SiteDescriptor>();
        foreach (var site in sites)
        {
            if (site != null) _sites.Add(site);
        }
        _defaultSiteName = defaultSiteName;
        _bridge = bridge;
    }

    /// <summary>
    /// Returns a new array on each call, so callers cannot alter the catalog's list.
    /// </summary>
    public IReadOnlyList<SiteDescriptor> All => _sites.ToArray();

    public SiteDescriptor? GetByName(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : _sites.FirstOrDefault(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase));

    public SiteDescriptor? Current
    {
        get
        {
            if (AmbientScope<SiteDescriptor, Frame>.HasValue)
            {
                var scoped = AmbientScope<SiteDescriptor, Frame>.CurrentValue;
                if (scoped != null) return scoped;
            }

            // With the default "shell" and no scope or bridge result, this returns the site named
            // shell in any casing, or null if there is none; a null or blank default name also
            // yields null.
            return _bridge?.Resolve() ?? GetByName(_defaultSiteName);
        }
    }

    public IDisposable Enter(SiteDescriptor site)
    {
        var frame = new Frame(site);
        return new Scope(frame, _bridge?.Mirror(site));
    }

    private sealed class Frame : AmbientScope<SiteDescriptor, Frame>
    {
        public Frame(SiteDescriptor site) : base(site) { }
    }

    private sealed class Scope : IDisposable
    {
        private readonly Frame _frame;
        private readonly IDisposable? _mirror;

        public Scope(Frame frame, IDisposable? mirror)
        {
            _frame = frame;
            _mirror = mirror;
        }

        public void Dispose()
        {
            _mirror?.Dispose();
            _frame.Dispose();
        }
    }
}
