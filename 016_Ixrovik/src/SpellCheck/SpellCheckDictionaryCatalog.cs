/*
 * Keeps one in-memory record per supported dictionary and moves it from missing to loaded.
 * GetState answers at once, and when nothing is loaded, nothing is running and no recent failure
 * blocks it, it starts EnsureAsync on the thread pool. EnsureAsync either loads the installation
 * already on disk or downloads into staging, test-loads, publishes and activates it; a failure is
 * stamped with a time that holds off automatic retries for the backoff period. ForceDownloadAsync
 * bypasses that backoff and waits for the outcome, and Reload drops loaded handles and rescans
 * disk through WarmUp. Every per-dictionary field is read and written only under that record's
 * lock.
 */
using System.Collections.Concurrent;

namespace Ixrovik.SpellCheck;

public sealed class SpellCheckDictionaryCatalog
{
    private readonly ISpellCheckOptionsProvider _options;
    private readonly SpellCheckDictionaryStore _store;
    private readonly ISpellCheckDictionaryDownloader _downloader;
    private readonly ITraceLog _traceLog;
    /// <summary>
    /// Injectable clock used both to stamp failures and to compare them against the backoff.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Takes the .dic path first and the .aff path second; EnsureAsync also uses it to test-load
    /// staged files before they are published.
    /// </summary>
    private readonly Func<string, string, ISpellDictionary> _loader;
    /// <summary>
    /// One record per dictionary id, created on first use and never removed; ids compare ignoring
    /// case.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public SpellCheckDictionaryCatalog(
        ISpellCheckOptionsProvider options,
        SpellCheckDictionaryStore store,
        ISpellCheckDictionaryDownloader downloader,
        ITraceLog traceLog,
        Func<DateTime>? utcNow = null,
        Func<string, string, ISpellDictionary>? loader = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _loader = loader ?? ((dicPath, affPath) => HunspellSpellDictionary.LoadFromFiles(dicPath, affPath));
    }

    public event Action<string>? DictionaryChanged;

    /// <summary>
    /// Never blocks on I/O. It answers in this order: loaded handle (Available), running task
    /// (Downloading), spell check disabled or failure still inside backoff (Unavailable), otherwise
    /// start a task and report Downloading. Unknown or blank ids give Unsupported and a null
    /// handle.
    /// </summary>
    public SpellCheckDictionaryState GetState(string dictionaryId, out SpellDictionaryHandle? handle)
    {
        handle = null;
        var descriptor = SpellCheckDictionaryManifest.Find(dictionaryId);
        if (descriptor == null)
        {
            return SpellCheckDictionaryState.Unsupported;
        }

        var entry = GetEntry(descriptor.Id);
        var now = _utcNow();

        // The check and the start of a task happen under one lock, so concurrent callers start at
        // most one task per dictionary.
        lock (entry.Sync)
        {
            if (entry.Handle != null)
            {
                handle = entry.Handle;
                return SpellCheckDictionaryState.Available;
            }

            if (entry.InFlight != null)
            {
                return SpellCheckDictionaryState.Downloading;
            }

            if (!_options.Get().Enabled)
            {
                return SpellCheckDictionaryState.Unavailable;
            }

            // With a 10-minute backoff and a failure at minute 0, a call at minute 5 returns
            // Unavailable; at exactly minute 10 the sum equals now, the test is false and a new
            // attempt starts.
            if (entry.LastFailureUtc.HasValue && entry.LastFailureUtc.Value + GetBackoff() > now)
            {
                return SpellCheckDictionaryState.Unavailable;
            }

            // InFlight is assigned while the lock is held, and EnsureAsync's finally needs the
            // same lock to clear it, so even a task that finishes at once cannot clear InFlight
            // before it is set.
            entry.InFlight = Task.Run(() => EnsureAsync(entry, descriptor, force: false, CancellationToken.None));
            return SpellCheckDictionaryState.Downloading;
        }
    }

    /// <summary>
    /// Unlike GetState this waits for the outcome and ignores the backoff; it throws
    /// SpellCheckRequestException for an unknown id and otherwise returns the status after the
    /// attempt.
    /// </summary>
    public async Task<SpellCheckDictionaryStatusInfo> ForceDownloadAsync(string dictionaryId, bool force, CancellationToken cancellationToken)
    {
        var descriptor = SpellCheckDictionaryManifest.Find(dictionaryId)
            ?? throw new SpellCheckRequestException($"'{dictionaryId}' is not a supported dictionary.");
        var entry = GetEntry(descriptor.Id);

        // Waiting first lets an automatic attempt finish; if it loaded the dictionary and force is
        // false, no second download is made.
        var inFlight = GetInFlight(entry);
        if (inFlight != null)
        {
            await AwaitQuietly(inFlight).ConfigureAwait(false);
        }

        Task task;
        lock (entry.Sync)
        {
            if (!force && entry.Handle != null)
            {
                return GetStatus(descriptor);
            }

            // Another caller may have started a task between the wait and this lock, so that task
            // is joined instead of starting a second one.
            if (entry.InFlight != null)
            {
                task = entry.InFlight;
            }
            else
            {
                // Clearing the stamped failure is what bypasses the backoff; a failing attempt
                // stamps a fresh one.
                entry.LastFailureUtc = null;
                entry.LastError = null;
                // Task.Run gets CancellationToken.None so the delegate always runs and its finally
                // always clears InFlight; the caller's token reaches only EnsureAsync and the
                // download.
                task = entry.InFlight = Task.Run(
                    () => EnsureAsync(entry, descriptor, force, cancellationToken),
                    CancellationToken.None);
            }
        }

        // The outcome is read back through GetStatus (State, LastError) rather than from the task.
        await AwaitQuietly(task).ConfigureAwait(false);
        return GetStatus(descriptor);
    }

    // Drop every cached failure/handle, reloading already-installed files from disk.
    public void Reload()
    {
        var changed = new List<string>();
        foreach (var descriptor in SpellCheckDictionaryManifest.All)
        {
            var entry = GetEntry(descriptor.Id);
            // InFlight is left as is, so a download running during Reload still activates its
            // result when it completes.
            lock (entry.Sync)
            {
                if (entry.Handle != null)
                {
                    changed.Add(descriptor.Id);
                }

                entry.Handle = null;
                entry.LastFailureUtc = null;
                entry.LastError = null;
            }
        }

        // Events are raised only after every entry lock has been released, so handlers run without
        // holding one.
        foreach (var id in changed)
        {
            RaiseChanged(id);
        }

        // Dictionaries whose files are still on disk get reloaded here.
        WarmUp();
    }

    // Pick up dictionaries already present on disk so the first
    // request does not trigger a download.
    public void WarmUp()
    {
        if (!_store.IsConfigured)
        {
            return;
        }

        foreach (var descriptor in SpellCheckDictionaryManifest.All)
        {
            var entry = GetEntry(descriptor.Id);
            var busy = false;
            lock (entry.Sync)
            {
                // A loaded or loading dictionary needs no disk check.
                busy = entry.Handle != null || entry.InFlight != null;
            }

            if (busy)
            {
                continue;
            }

            SpellCheckInstallation? current;
            try
            {
                current = _store.ReadCurrent(descriptor.Id);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<SpellCheckDictionaryCatalog>($"Could not inspect the {descriptor.Id} dictionary folder: {ex.Message}");
                continue;
            }

            if (current != null)
            {
                // GetState starts the background load; it still checks Enabled, so with spell
                // check disabled nothing is loaded here.
                GetState(descriptor.Id, out _);
            }
        }
    }

    /// <summary>
    /// One status per manifest entry, in manifest order.
    /// </summary>
    public IReadOnlyList<SpellCheckDictionaryStatusInfo> GetStatuses()
    {
        return SpellCheckDictionaryManifest.All.Select(GetStatus).ToList();
    }

    /// <summary>
    /// Copies the four fields under the lock, then reads the disk outside it; read errors only
    /// leave the installation details empty.
    /// </summary>
    public SpellCheckDictionaryStatusInfo GetStatus(SpellCheckDictionaryDescriptor descriptor)
    {
        var entry = GetEntry(descriptor.Id);
        DateTime? lastFailureUtc;
        string? lastError;
        SpellDictionaryHandle? handle;
        Task? inFlight;

        lock (entry.Sync)
        {
            handle = entry.Handle;
            inFlight = entry.InFlight;
            lastFailureUtc = entry.LastFailureUtc;
            lastError = entry.LastError;
        }

        var installation = handle?.Installation;
        if (installation == null)
        {
            try
            {
                installation = _store.IsConfigured ? _store.ReadCurrent(descriptor.Id) : null;
            }
            catch
            {
                installation = null;
            }
        }

        var status = new SpellCheckDictionaryStatusInfo
        {
            Id = descriptor.Id,
            Language = descriptor.Language,
            Region = descriptor.Region,
            IsDefaultForLanguage = descriptor.IsDefaultForLanguage,
            LastError = lastError,
            NextRetryUtc = lastFailureUtc?.Add(GetBackoff())
        };

        if (installation != null)
        {
            status.InstallId = installation.InstallId;
            status.SourceRef = installation.Manifest.SourceRef;
            status.LicenseFile = installation.LicenseFile;
            status.DownloadedUtc = installation.Manifest.DownloadedUtc;
        }

        // State reflects memory only, with precedence Available, Downloading, Unavailable,
        // Missing. Any recorded failure gives Unavailable even after its backoff has passed, and
        // files present on disk but not yet loaded still report Missing.
        if (handle != null)
        {
            status.State = SpellCheckDictionaryState.Available;
        }
        else if (inFlight != null)
        {
            status.State = SpellCheckDictionaryState.Downloading;
        }
        else if (!_options.Get().Enabled || lastFailureUtc.HasValue)
        {
            status.State = SpellCheckDictionaryState.Unavailable;
        }
        else
        {
            status.State = SpellCheckDictionaryState.Missing;
        }

        return status;
    }

    /// <summary>
    /// Runs as the body of an entry's InFlight task. It never throws: every failure becomes
    /// LastFailureUtc and LastError plus a warning, and the finally always clears InFlight.
    /// </summary>
    private async Task EnsureAsync(Entry entry, SpellCheckDictionaryDescriptor descriptor, bool force, CancellationToken cancellationToken)
    {
        string? installIdForCleanup = null;
        try
        {
            if (!_store.IsConfigured)
            {
                throw new InvalidOperationException("No spell-check dictionary folder is configured.");
            }

            // Without force an existing installation is activated with no network access; this
            // check comes before the Enabled check.
            if (!force)
            {
                var existing = _store.ReadCurrent(descriptor.Id);
                if (existing != null)
                {
                    Activate(entry, descriptor, existing);
                    return;
                }
            }

            var options = _options.Get();
            if (!options.Enabled)
            {
                throw new InvalidOperationException("Spell check is disabled.");
            }

            var baseUrl = options.ResolveBaseUrl();
            if (baseUrl == null)
            {
                throw new InvalidOperationException("No dictionary download URL is configured; copy the dictionary files into the data folder and reload.");
            }

            var sourceRef = options.ResolveSourceRef();
            var installId = _store.CreateInstallId(sourceRef);
            // Marks staging for removal until Publish succeeds.
            installIdForCleanup = installId;
            var staging = _store.GetStagingDirectory(descriptor.Id, installId);

            var result = await _downloader.DownloadAsync(descriptor, baseUrl, sourceRef, installId, staging, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Error ?? "Download failed.");
            }

            var staged = _store.ReadInstallation(descriptor.Id, installId, staging)
                ?? throw new InvalidOperationException("The downloaded dictionary is incomplete.");
            // Loading the staged files before Publish keeps an unloadable download from ever
            // becoming the current installation.
            var dictionary = _loader(staged.DicPath, staged.AffPath);

            var installation = _store.Publish(descriptor.Id, installId, staging);
            // After Publish the staging folder is no longer removed; if Activate then fails, the
            // published installation stays and the failure is recorded.
            installIdForCleanup = null;
            Activate(entry, descriptor, installation, dictionary);
        }
        catch (Exception ex)
        {
            if (installIdForCleanup != null)
            {
                _store.CleanupStaging(descriptor.Id, installIdForCleanup);
            }

            lock (entry.Sync)
            {
                entry.LastFailureUtc = _utcNow();
                entry.LastError = ex.Message;
            }

            _traceLog.Warn<SpellCheckDictionaryCatalog>(
                $"Spell-check dictionary {descriptor.Id} is unavailable: {ex.Message} Next attempt after {GetBackoff().TotalMinutes:0} minutes.");
        }
        finally
        {
            // Runs on success and failure alike, so a later GetState or ForceDownloadAsync can
            // start a new attempt.
            lock (entry.Sync)
            {
                entry.InFlight = null;
            }
        }
    }

    /// <summary>
    /// Loads from disk only when no dictionary was passed in, outside the lock, then swaps the
    /// handle in and clears any recorded failure.
    /// </summary>
    private void Activate(Entry entry, SpellCheckDictionaryDescriptor descriptor, SpellCheckInstallation installation, ISpellDictionary? dictionary = null)
    {
        dictionary ??= _loader(installation.DicPath, installation.AffPath);
        var handle = new SpellDictionaryHandle(dictionary, installation);
        lock (entry.Sync)
        {
            entry.Handle = handle;
            entry.LastFailureUtc = null;
            entry.LastError = null;
        }

        _traceLog.Info<SpellCheckDictionaryCatalog>($"Spell-check dictionary {descriptor.Id} loaded from installation {installation.InstallId}.");
        RaiseChanged(descriptor.Id);
    }

    /// <summary>
    /// Handler exceptions are logged here, so a failing subscriber cannot turn a successful
    /// activation into a recorded failure inside EnsureAsync's try.
    /// </summary>
    private void RaiseChanged(string dictionaryId)
    {
        try
        {
            DictionaryChanged?.Invoke(dictionaryId);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<SpellCheckDictionaryCatalog>($"A DictionaryChanged handler failed for {dictionaryId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Read from the options on every call: a configured 30 seconds is used as is, while zero or a
    /// negative value falls back to 10 minutes.
    /// </summary>
    private TimeSpan GetBackoff()
    {
        var configured = _options.Get().FailureBackoff;
        return configured > TimeSpan.Zero ? configured : TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Under a race GetOrAdd may build more than one Entry, but all callers receive the one that
    /// was stored.
    /// </summary>
    private Entry GetEntry(string dictionaryId) => _entries.GetOrAdd(dictionaryId, _ => new Entry());

    private static Task? GetInFlight(Entry entry)
    {
        lock (entry.Sync)
        {
            return entry.InFlight;
        }
    }

    /// <summary>
    /// Lets ForceDownloadAsync wait for a task without its exceptions surfacing.
    /// </summary>
    private static async Task AwaitQuietly(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
            // The winner reports and traces its own failures.
        }
    }

    /// <summary>
    /// Sync guards the other four properties. Handle set means loaded, InFlight set means an
    /// attempt is running, and LastFailureUtc drives the backoff.
    /// </summary>
    private sealed class Entry
    {
        public object Sync { get; } = new();

        public SpellDictionaryHandle? Handle { get; set; }

        public Task? InFlight { get; set; }

        public DateTime? LastFailureUtc { get; set; }

        public string? LastError { get; set; }
    }
}
