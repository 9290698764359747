using System.Collections.Concurrent;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
///     What media work remembers while one mount is alive: the addresses it has handed out, the uploader's rules,
///     and what each extension may become. All of it throw-away and scoped to that mount.
/// </summary>
internal sealed class UmbracoMediaState(TimeProvider? time = null)
{
    public static readonly TimeSpan Lifetime   = TimeSpan.FromMinutes(5);
    public const           int      MaxAddresses = 4096;

    private readonly TimeProvider                                         _time           = time ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, (string Address, long Order)>                       _addresses      = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (IReadOnlyList<UmbracoMediaTypeForFile> Types, DateTimeOffset Cached)> _typesByExtension = new(StringComparer.OrdinalIgnoreCase);
    private (UmbracoTemporaryFileConfiguration Configuration, DateTimeOffset Cached)?     _configuration;
    private long _order;

    /// <summary>What the service accepts for temporary file uploads, cached for <see cref="Lifetime"/>.</summary>
    public async Task<UmbracoTemporaryFileConfiguration> UploadRulesAsync(UmbracoManagementGateway service,
                                                                          CancellationToken         cancellationToken)
    {
        // The cached rules are reused only while younger than five minutes; unsynchronised, so two
        // callers may both fetch and the later write wins.
        if (_configuration is var (rules, cached) && _time.GetUtcNow() - cached < Lifetime) { return rules; }
        rules          = await service.GetTemporaryFileConfigurationAsync(cancellationToken).ConfigureAwait(false);
        _configuration = (rules, _time.GetUtcNow());
        return rules;
    }

    /// <summary>
    ///     What one extension may be filed as, cached per extension for <see cref="Lifetime"/>.
    ///     Only the first page of up to 100 is read.
    /// </summary>
    public async Task<IReadOnlyList<UmbracoMediaTypeForFile>> TypesForAsync(UmbracoManagementGateway service,
                                                                             string                    extension,
                                                                             CancellationToken         cancellationToken)
    {
        if (_typesByExtension.TryGetValue(extension, out var cached) && _time.GetUtcNow() - cached.Cached < Lifetime)
        {
            return cached.Types;
        }
        // A file type with more than 100 matching media types is cut to the first 100.
        var page = await service.GetMediaTypesForFileAsync(extension, 0, 100, cancellationToken).ConfigureAwait(false);
        _typesByExtension[extension] = (page.Items, _time.GetUtcNow());
        return page.Items;
    }

    /// <summary>The address this process handed out under that key, if it has.</summary>
    public string? Address(string key)
        => _addresses.TryGetValue(key, out var found) ? found.Address : null;

    /// <summary>Remembers an address, trimming the oldest half once the limit is reached.</summary>
    public void KeepAddress(string key, string address)
    {
        // At 4096 entries the 2048 oldest, by handing-out order, are dropped before the new one is
        // added, so the count stays near the limit under concurrent calls.
        if (_addresses.Count >= MaxAddresses)
        {
            foreach (var old in _addresses.OrderBy(a => a.Value.Order).Take(MaxAddresses / 2).Select(a => a.Key).ToArray())
            { _addresses.TryRemove(old, out _); }
        }
        // The order counter rises on every write, so rewriting a key makes it the newest.
        _addresses[key] = (address, Interlocked.Increment(ref _order));
    }
}
