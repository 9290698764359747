/*
 * Runs the Contentful media-upload saga. An incoming binary is spooled to a local pending file,
 * and the remote write proceeds in phases: binary upload, asset create or file update, processing
 * request, then polling for the processed URL. Each phase is journaled before its remote call, so
 * that after a restart a lost response shows up as uncertain and is not blindly repeated. At
 * startup, RecoverPendingAssetBinaries matches spool files to journal rows and deletes orphans.
 * ResumeJournaledAssetSagas then starts one task per unfinished row, and that task shares
 * _pendingAssetBinaries, the snapshot and maintenance reporting with live uploads. Entry-creation
 * field building and the refresh write gate sit alongside.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable,
    IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement,
    IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    /// <summary>
    /// The spool root gets one subfolder per space, environment and database name, with
    /// file-name-invalid characters replaced. RecoverPendingAssetBinaries deletes unknown .pending
    /// files in this folder, so keeping one folder per provider stops it from touching another
    /// provider's spools.
    /// </summary>
    private string EffectiveMediaSpoolDirectory => Path.Combine(_options.MediaSpoolDirectory, SanitizePathSegment($"{_options.SpaceId}-{_options.Environment}-{_databaseName}"));

    /// <summary>
    /// Tries the processing POST up to MediaSagaMaxRetries (negative treated as 0) plus one times;
    /// a setting of 3 gives 4 attempts. Returns the version that succeeded and whether that attempt
    /// re-read the version first. Each failure journals phase ProcessSending with its message.
    /// Cancellation, refusal or an unauthorized error ends the loop early. Exhausting the attempts
    /// throws a RemoteStateKnown MediaRemoteWriteException that has already been reported for
    /// maintenance.
    /// </summary>
    private async Task<(int Version, bool UncertainAfterAttempt)> RequestAssetProcessingAsync(
        Media.MediaUploadSagaState saga, string locale, CmaCallContext context, int version,
        bool reconcileBeforeFirstAttempt, CancellationToken ct)
    {
        var gateway = _gateway!; // caller only enters this retry helper when processing is requested
        Exception? lastFailure = null;
        var attempts = Math.Max(0, _options.MediaSagaMaxRetries) + 1;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                if (attempt > 0) await Task.Delay(SagaRetryDelay(attempt), ct).ConfigureAwait(false);
                // A prior POST may have lost its response after Contentful committed it, so the asset's
                // current version is read again before a reconciling first attempt and before every retry.
                var postMayBeUncertain = reconcileBeforeFirstAttempt || attempt > 0;
                if (postMayBeUncertain)
                {
                    var observed = await gateway.TryGetAssetVersionAsync(saga.AssetId, ct, context).ConfigureAwait(false);
                    // A null read (asset not found or unreadable) keeps the version the caller
                    // supplied.
                    if (observed is int observedVersion) version = observedVersion;
                }
                // Set before the POST so that a failure's TryPersistSaga journals the version that
                // was actually attempted.
                saga.AssetVersion = version;
                await gateway.ProcessAssetAsync(
                    saga.AssetId, locale, version, ct, context).ConfigureAwait(false);
                return (version, postMayBeUncertain);
            }
            catch (Exception exception)
            {
                lastFailure = exception;
                saga.Phase = Media.MediaUploadSagaPhase.ProcessSending;
                saga.LastError = exception.Message;
                TryPersistSaga(saga);
                if (ct.IsCancellationRequested || exception is ContentOperationRefusedException or CmaUnauthorizedException) break;
            }
        }

        throw RemoteFailure(
            saga.ItemId, saga.BlobId, Content.MediaRemoteOutcome.RemoteStateKnown,
            $"Contentful asset {saga.AssetId} exists but processing exhausted its retry budget",
            lastFailure ?? new InvalidOperationException("Asset processing did not run."));
    }

    /// <summary>
    /// Exponential backoff: the base delay (at least 1 ms) is doubled per retry, with the exponent
    /// capped at 16 and the result capped at 30 s. With a 500 ms base, retries 1, 2 and 3 wait 500,
    /// 1000 and 2000 ms, and retry 7 would be 32000 ms, so it waits 30000.
    /// </summary>
    private TimeSpan SagaRetryDelay(int retryNumber)
    {
        var exponent = Math.Min(16, Math.Max(0, retryNumber - 1));
        return TimeSpan.FromMilliseconds(Math.Min(
            30_000L, Math.Max(1L, _options.MediaSagaRetryBaseDelayMs) * (1L << exponent)));
    }

    /// <summary>Replaces an existing media item's binary content.</summary>
    public async Task<Content.MediaWriteReceipt> ReplaceMediaAsync(
        Content.ActingSubject actor, Guid itemId, Content.MediaContent content, Stream data, CancellationToken ct)
    {
        // Shares the attach path with creation; isReplace makes the saga update the existing
        // asset's file instead of creating a new asset.
        var result = await AttachMediaCoreAsync(actor, itemId, content, data, ct, isReplace: true).ConfigureAwait(false);
        return result.Receipt;
    }

    /// <summary>
    /// Copies the stream into "{itemId:N}-{blobId:N}.pending" in 80 KiB chunks, counting bytes
    /// itself instead of trusting a declared size. The returned length is that count.
    /// RecoverPendingAssetBinaries parses this file-name shape back into the two ids.
    /// </summary>
    private async Task<PendingAssetBinary> RetainPendingBinaryAsync(
        Guid itemId, Guid blobId, Stream input, CancellationToken ct)
    {
        if (!input.CanRead)
            throw new ArgumentException("The media stream must be readable.", nameof(input));
        if (_options.MediaMaxUploadBytes <= 0)
            throw new InvalidOperationException("Contentful:MediaMaxUploadBytes must be positive.");
        Directory.CreateDirectory(EffectiveMediaSpoolDirectory);

        var path = Path.Combine(EffectiveMediaSpoolDirectory, $"{itemId:N}-{blobId:N}.pending");
        long length = 0;
        try
        {
            // FileMode.Create truncates any earlier spool with the same item and blob ids;
            // FileShare.Read lets readers open the file while it is written.
            await using var output = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.Read,
                bufferSize: 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[81_920];
            while (true)
            {
                var count = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (count == 0) break;
                // checked turns a long overflow into an exception. The limit is tested before the
                // chunk is written: with a 100000-byte limit, two 81920-byte reads reach 163840
                // and throw, and the catch below deletes the partial file.
                length = checked(length + count);
                if (length > _options.MediaMaxUploadBytes)
                    throw new ContentWriteException(
                        $"Media upload exceeds the configured {_options.MediaMaxUploadBytes}-byte maximum.");
                await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            return new PendingAssetBinary(itemId, blobId, path, length);
        }
        catch
        {
            // The using declaration closes the stream when the try block is left, before this
            // handler runs, so the delete is not blocked by our own handle. A failed delete is
            // swallowed so that the original exception is rethrown.
            try { File.Delete(path); } catch { /* leave no ownership claim on failure */ }
            throw;
        }
    }

    /// <summary>
    /// Records the spooled facts (blob id, MIME type, extension, counted size, dimensions) as the
    /// item's pending asset in the snapshot.
    /// </summary>
    private static void StampPendingAssetFields(
        ContentfulSpaceSnapshot snapshot, Guid itemId, Content.MediaContent content, Guid blobId, long consumedSize) =>
        snapshot.SetPendingAsset(itemId, new ContentfulSpaceSnapshot.PendingAssetFacts(
            blobId, content.MimeType, content.Extension, consumedSize, content.Width, content.Height));

    /// <summary>
    /// Polls until the asset reports a processed URL. There is at least one attempt, and the delay
    /// is AssetPollDelayMs doubled per attempt and capped at 30 s. On success it updates the
    /// snapshot, deletes the spool, and journals Complete before removing the row. If polling ends
    /// with no URL or with an error, the saga is parked with its spool kept, maintenance and a lost
    /// write are reported, and a failure is returned rather than thrown.
    /// </summary>
    private async Task<ContentFlushFailure?> PollAcceptedAssetAsync(
        Guid itemId, ContentfulSpaceSnapshot.Node node, Content.MediaContent content,
        PendingAssetBinary pending, CmaCallContext context, Media.MediaUploadSagaState saga)
    {
        var snapshot = _snapshot!;
        var gateway = _gateway!;
        var assetSysId = node.AssetSysId!;
        Exception? lastFailure = null;
        var attempts = Math.Max(1, _options.AssetPollAttempts);
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (attempt > 0)
            {
                var exponent = Math.Min(16, attempt - 1);
                var delay = TimeSpan.FromMilliseconds(Math.Min(
                    30_000L, Math.Max(1L, _options.AssetPollDelayMs) * (1L << exponent)));
                await Task.Delay(delay).ConfigureAwait(false);
            }
            try
            {
                var probe = await gateway.TryGetProcessedAssetAsync(
                    assetSysId, snapshot.DefaultLocale, context: context).ConfigureAwait(false);
                // No URL yet means processing has not finished. This sets no lastFailure, so if
                // every attempt ends here the message falls back to the attempt count.
                if (probe.Url is not { } acknowledgedUrl) continue;
                var url = acknowledgedUrl.StartsWith("//", StringComparison.Ordinal)
                    ? "https:" + acknowledgedUrl
                    : acknowledgedUrl;
                // The completed blob id is derived from the asset sys id and processed URL, so it
                // differs from pending.BlobId, which still keys the spool.
                var blobId = ContentfulIds.AssetBlob(assetSysId, url);
                if (saga.IsReplace) StampPendingAssetFields(snapshot, itemId, content, pending.BlobId, pending.Length);
                // A created draft takes the probed version, then the saga's recorded version, then
                // 1; replacements pass null here and keep their entry's state.
                var workingCopyVersion = saga.IsReplace ? null : probe.Version;
                snapshot.CompleteAssetNode(itemId, new ContentfulSpaceSnapshot.AssetMediaInfo(
                    blobId, url, content.MimeType, content.Extension, pending.Length,
                    content.Width, content.Height));
                // A created asset stays a draft until its first publish; replacements keep their entry's state.
                if (!saga.IsReplace)
                    snapshot.MarkCreatedDraft(itemId, workingCopyVersion ?? saga.AssetVersion ?? 1);
                // Warns when a created asset's probed version differs from the version
                // SettledVersionAfterProcessing computes from the journaled one.
                if (!saga.IsReplace && probe.Version is { } settledVersion && saga.AssetVersion is { } statedVersion
                    && settledVersion != SettledVersionAfterProcessing(statedVersion))
                    _logger.LogWarning(
                        "Contentful asset {SysId} settled at version {Settled}, not {Stated}: its upload's undo will be refused as changed.",
                        assetSysId, settledVersion, SettledVersionAfterProcessing(statedVersion));
                _logger.LogInformation("Contentful asset {SysId} processed: {Url}", assetSysId, url);
                // Only the caller that removes the entry deletes the file, so two finishers cannot
                // both claim the spool.
                if (_pendingAssetBinaries.TryRemove(pending.BlobId, out var accepted))
                    accepted.TryDelete();
                saga.Phase = Media.MediaUploadSagaPhase.Complete;
                saga.LastError = null;
                // Complete is journaled before removal, so if removal fails the next
                // ResumeJournaledAssetSagas sees Complete and retires the row.
                TryPersistSaga(saga);
                TryRemoveSaga(saga);
                return null;
            }
            catch (Exception exception) when (
                exception is ContentOperationRefusedException or CmaUnauthorizedException)
            {
                lastFailure = exception;
                break;
            }
            catch (Exception exception)
            {
                lastFailure = exception;
                _logger.LogWarning(
                    "Asset {SysId} processing poll failed: {Message}", assetSysId, exception.Message);
            }
        }

        var failureMessage = lastFailure?.Message ?? $"Asset remained unprocessed after {attempts} poll attempts.";
        var failure = new ContentFlushFailure(
            itemId, failureMessage, Content.MediaRemoteOutcome.RemoteStateKnown);
        saga.Phase = Media.MediaUploadSagaPhase.Parked;
        saga.LastError = failureMessage;
        TryPersistSaga(saga); // retains spool identity for recovery after process replacement
        ReportMaintenance(itemId, pending.BlobId, failureMessage);
        ReportLostAssetWrite(itemId, node, context.Subject, lastFailure ?? new TimeoutException(failureMessage));
        return failure;
    }

    /// <summary>
    /// Joins the message and the inner message, reports maintenance, and returns the exception for
    /// the caller to throw.
    /// </summary>
    private Content.MediaRemoteWriteException RemoteFailure(
        Guid itemId, Guid blobId, Content.MediaRemoteOutcome outcome, string message, Exception exception)
    {
        var summary = message + ": " + exception.Message;
        ReportMaintenance(itemId, blobId, summary);
        return new Content.MediaRemoteWriteException(outcome, summary, exception);
    }

    /// <summary>
    /// Strict persist: the journal is upserted first and the snapshot copy is updated only after
    /// that succeeds. On failure, NoRemoteEffect yields a plain ContentWriteException because
    /// nothing was sent yet. Any other outcome yields a MediaRemoteWriteException carrying that
    /// outcome.
    /// </summary>
    private void PersistSaga(Media.MediaUploadSagaState state, Content.MediaRemoteOutcome failureOutcome)
    {
        try
        {
            _mediaSagaJournal.Upsert(state);
            _snapshot?.SetAssetUploadState(state.ItemId, state);
        }
        catch (Exception exception)
        {
            var message = $"Could not persist Contentful media saga phase {state.Phase}: {exception.Message}";
            ReportMaintenance(state.ItemId, state.BlobId, message);
            if (failureOutcome == Content.MediaRemoteOutcome.NoRemoteEffect)
                throw new Content.ContentWriteException(message, exception);
            throw new Content.MediaRemoteWriteException(failureOutcome, message, exception);
        }
    }

    /// <summary>
    /// Best-effort persist for paths already failing or ending; errors are only reported, so the
    /// caller's own outcome stands.
    /// </summary>
    private void TryPersistSaga(Media.MediaUploadSagaState state)
    {
        try { _mediaSagaJournal.Upsert(state); _snapshot?.SetAssetUploadState(state.ItemId, state); }
        catch (Exception exception) { ReportMaintenance(state.ItemId, state.BlobId, $"Could not persist Contentful media saga phase {state.Phase}: {exception.Message}"); }
    }

    /// <summary>
    /// The journal row is keyed by provider name, store and item id.
    /// </summary>
    private void TryRemoveSaga(Media.MediaUploadSagaState state)
    {
        try { _mediaSagaJournal.Remove(state.ProviderName, state.Store, state.ItemId); }
        catch (Exception exception) { ReportMaintenance(state.ItemId, state.BlobId, "Could not retire completed Contentful media saga: " + exception.Message); }
    }

    /// <summary>
    /// Always logs. The feedback sink is optional, and a failure inside it is only logged, so
    /// reporting never throws into saga code.
    /// </summary>
    private void ReportMaintenance(Guid itemId, Guid? blobId, string reason)
    {
        _logger.LogError("Contentful media maintenance required for item {ItemId}, blob {BlobId}: {Reason}", itemId, blobId, reason);
        try
        {
            _maintenanceFeedback?.Report(new Hosting.ContentMaintenanceFailure(
                "Contentful", _databaseName, itemId, blobId, reason));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reporting Contentful media maintenance state failed.");
        }
    }

    /// <summary>
    /// Each character that is invalid in a file name on the current platform becomes '_'.
    /// </summary>
    private static string SanitizePathSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Startup reconciliation of spool files against the journal. If the journal cannot be loaded,
    /// nothing is deleted. A .pending file whose full path matches no unfinished journal row, or
    /// whose name does not parse as two N-format GUIDs, is deleted. If the ids match the row, the
    /// file is registered by blob id with its on-disk length; otherwise it is reported and left in
    /// place, unregistered.
    /// </summary>
    private void RecoverPendingAssetBinaries()
    {
        if (!Directory.Exists(EffectiveMediaSpoolDirectory)) return;
        IReadOnlyList<Media.MediaUploadSagaState> journal;
        try
        {
            journal = _mediaSagaJournal.Load("contentful", _databaseName);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Contentful media saga journal is unavailable; pending spool cleanup was skipped.");
            return;
        }
        // Paths are compared case-insensitively after GetFullPath, so differently written
        // spellings of one path match.
        var expected = new Dictionary<string, Media.MediaUploadSagaState>(StringComparer.OrdinalIgnoreCase);
        foreach (var state in journal.Where(state => state.Phase != Media.MediaUploadSagaPhase.Complete && !string.IsNullOrWhiteSpace(state.SpoolPath)))
        {
            // A row whose path cannot be normalized is reported and left out of the map, so a file
            // at that path would be treated as an orphan.
            try { expected[Path.GetFullPath(state.SpoolPath!)] = state; }
            catch (Exception exception) { ReportMaintenance(state.ItemId, state.BlobId, "Saga journal contains an invalid pending spool path: " + exception.Message); }
        }
        foreach (var path in Directory.EnumerateFiles(EffectiveMediaSpoolDirectory, "*.pending"))
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (!expected.TryGetValue(fullPath, out var state))
                {
                    File.Delete(fullPath);
                    _logger.LogInformation(
                        "Removed orphaned Contentful media spool {Path}.", fullPath);
                    continue;
                }
                // N-format GUIDs contain no hyphens, so a name written by RetainPendingBinaryAsync
                // splits into exactly two parts.
                var fileName = Path.GetFileNameWithoutExtension(path).Split('-');
                if (fileName.Length != 2
                    || !Guid.TryParseExact(fileName[0], "N", out var expectedItemId)
                    || !Guid.TryParseExact(fileName[1], "N", out var expectedId))
                {
                    File.Delete(fullPath);
                    continue;
                }
                if (state.ItemId != expectedItemId || state.BlobId != expectedId)
                {
                    ReportMaintenance(state.ItemId, state.BlobId, $"Pending spool identity does not match its saga journal row: '{fullPath}'.");
                    continue;
                }
                _pendingAssetBinaries[expectedId] = new PendingAssetBinary(
                    expectedItemId, expectedId, fullPath, new FileInfo(fullPath).Length);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception, "Could not recover Contentful pending media spool {Path}.", path);
            }
        }
    }

    /// <summary>
    /// Retires journal rows already marked Complete and starts one resume task per other row. Tasks
    /// are stored in _assetSagas by item id and are not awaited here.
    /// </summary>
    private void ResumeJournaledAssetSagas(CancellationToken cancellationToken)
    {
        IReadOnlyList<Media.MediaUploadSagaState> journal;
        try
        {
            journal = _mediaSagaJournal.Load("contentful", _databaseName);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Contentful media saga journal is unavailable; acknowledged uploads cannot resume after restart.");
            return;
        }

        foreach (var saga in journal)
        {
            if (saga.Phase == Media.MediaUploadSagaPhase.Complete)
            {
                TryRemoveSaga(saga);
                continue;
            }
            // Each journaled saga is resumed at most once.
            if (!_resumedJournalSagas.TryAdd(saga.ItemId, 0)) continue;
            _assetSagas[saga.ItemId] = ResumeJournaledAssetSagaAsync(saga, cancellationToken);
        }
    }

    /// <summary>
    /// Walks the saga forward from its journaled phase: Pending uploads the binary, BinaryUploaded
    /// or AssetCreateSending creates or updates the asset, and AssetCreated or ProcessSending
    /// requests processing. It then registers a receipt and polls. Each block also runs when an
    /// earlier block has just advanced the phase into it. Every outcome is returned as a
    /// ContentFlushFailure or null, never thrown.
    /// </summary>
    private async Task<ContentFlushFailure?> ResumeJournaledAssetSagaAsync(
        Media.MediaUploadSagaState saga, CancellationToken ct)
    {
        if (saga.Phase is Media.MediaUploadSagaPhase.UploadOutcomeUnknown or Media.MediaUploadSagaPhase.UploadSending)
        {
            // The POST body may have been consumed and lost its response after Contentful committed it.
            // Automatically retrying or deleting it could either duplicate or remove the committed asset.
            // Keep everything the operator needs visible and let them choose the next administrative action.
            saga.Phase = Media.MediaUploadSagaPhase.UploadOutcomeUnknown;
            saga.LastError ??= "Upload POST outcome is unknown; operator action is required.";
            TryPersistSaga(saga);
            ReportMaintenance(saga.ItemId, saga.BlobId, saga.LastError);
            ReportLostAssetWriteFromSaga(saga, saga.LastError);
            return new ContentFlushFailure(saga.ItemId, saga.LastError, Content.MediaRemoteOutcome.OutcomeUnknown);
        }

        // Without the spool nothing can be re-sent, so the saga is parked.
        if (string.IsNullOrWhiteSpace(saga.SpoolPath) || !File.Exists(saga.SpoolPath))
        {
            var reason = $"Pending media spool '{saga.SpoolPath}' is missing; the saga is parked.";
            saga.Phase = Media.MediaUploadSagaPhase.Parked;
            saga.LastError = reason;
            TryPersistSaga(saga);
            ReportMaintenance(saga.ItemId, saga.BlobId, reason);
            ReportLostAssetWriteFromSaga(saga, reason);
            return new ContentFlushFailure(
                saga.ItemId, reason, Content.MediaRemoteOutcome.RemoteStateKnown);
        }

        var gateway = _gateway;
        var snapshot = _snapshot;
        // The phase and journal row are left as they were.
        if (gateway is null || snapshot is null)
        {
            var reason = "Contentful media saga cannot resume because the provider is not writable or loaded.";
            return new ContentFlushFailure(
                saga.ItemId, reason, Content.MediaRemoteOutcome.RemoteStateKnown);
        }

        PendingAssetBinary pending;
        Guid itemId;
        ContentfulSpaceSnapshot.Node node;
        Content.MediaContent content;
        try
        {
            pending = new PendingAssetBinary(
                saga.ItemId, saga.BlobId, saga.SpoolPath!, new FileInfo(saga.SpoolPath!).Length);
            _pendingAssetBinaries[saga.BlobId] = pending;
            itemId = saga.ItemId;
            // If the snapshot has no node for the item, a pending asset node is added from the
            // saga's name and asset id.
            node = snapshot.GetNode(itemId)
                ?? snapshot.AddPendingAssetNode(itemId, saga.Name, saga.AssetId);
            content = new Content.MediaContent(saga.Name, saga.Extension, saga.MimeType)
            {
                DeclaredSize = saga.Size,
                AltText = saga.AltText,
                Width = saga.Width,
                Height = saga.Height,
            };
            // Replacements are stamped only when polling succeeds, inside PollAcceptedAssetAsync.
            if (!saga.IsReplace)
                StampPendingAssetFields(snapshot, itemId, content, saga.BlobId, pending.Length);
        }
        catch (Exception exception)
        {
            var reason = $"Contentful media saga could not rehydrate from its journal row: {exception.Message}";
            saga.Phase = Media.MediaUploadSagaPhase.Parked;
            saga.LastError = reason;
            TryPersistSaga(saga);
            ReportMaintenance(saga.ItemId, saga.BlobId, reason);
            ReportLostAssetWriteFromSaga(saga, reason);
            return new ContentFlushFailure(
                saga.ItemId, reason, Content.MediaRemoteOutcome.RemoteStateKnown);
        }

        var context = new CmaCallContext(saga.Subject);
        try
        {
            // A token is selected for AssetUpload before any remote call; a failure here lands in
            // the outer catch with the phase unchanged.
            await _tokenSelector.SelectAsync(
                saga.Subject, CmaOperation.AssetUpload, ct).ConfigureAwait(false);
            if (saga.Phase == Media.MediaUploadSagaPhase.Pending)
            {
                saga.Phase = Media.MediaUploadSagaPhase.UploadSending;
                // Contentful's binary POST body is consumed as we stream it. Ambiguity must be durable
                // before entering that request, otherwise a lost response after Contentful commits could
                // be mistaken for a safe payload-retry case.
                PersistSaga(saga, Content.MediaRemoteOutcome.NoRemoteEffect);
                try
                {
                    using var source = pending.OpenRead();
                    saga.UploadId = await gateway.UploadBinaryAsync(
                        source, pending.Length, ct, context).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Any failure after the body may have started streaming counts as outcome
                    // unknown. The next resume therefore stops in the operator-action branch
                    // above.
                    saga.Phase = Media.MediaUploadSagaPhase.UploadOutcomeUnknown;
                    saga.LastError = exception.Message;
                    TryPersistSaga(saga);
                    ReportMaintenance(saga.ItemId, saga.BlobId, exception.Message);
                    return new ContentFlushFailure(
                        saga.ItemId, exception.Message, Content.MediaRemoteOutcome.OutcomeUnknown);
                }

                saga.Phase = Media.MediaUploadSagaPhase.BinaryUploaded;
                PersistSaga(saga, Content.MediaRemoteOutcome.RemoteStateKnown);
            }

            bool postMayBeUncertain;
            if (saga.Phase is Media.MediaUploadSagaPhase.BinaryUploaded or Media.MediaUploadSagaPhase.AssetCreateSending)
            {
                // Entering at AssetCreateSending means an earlier create POST may have committed,
                // so CreateOrReconcileAssetAsync is told to reconcile first.
                postMayBeUncertain = saga.Phase == Media.MediaUploadSagaPhase.AssetCreateSending;
                saga.Phase = Media.MediaUploadSagaPhase.AssetCreateSending;
                PersistSaga(saga, Content.MediaRemoteOutcome.RemoteStateKnown);
                var fileName = string.IsNullOrEmpty(saga.Extension) ? saga.Name : $"{saga.Name}.{saga.Extension}";
                int createdVersion;
                if (saga.IsReplace)
                {
                    // A replacement needs the asset's current version; a null read throws, which
                    // the outer catch turns into a failure.
                    var selectedVersion = await gateway.TryGetAssetVersionAsync(
                        saga.AssetId, ct, context).ConfigureAwait(false)
                        ?? throw new InvalidOperationException(
                            $"Contentful asset {saga.AssetId} has no CMA version for replacement recovery.");
                    createdVersion = await gateway.UpdateAssetFileAsync(
                        saga.AssetId, saga.Name, fileName, saga.MimeType, saga.UploadId!,
                        snapshot.DefaultLocale, selectedVersion, ct, context).ConfigureAwait(false);
                    saga.AssetVersion = createdVersion;
                    // Replacing the file changes content behind the entry, so the snapshot marks
                    // its publication as modified.
                    snapshot.MarkPublicationModified(itemId);
                }
                else
                {
                    createdVersion = await CreateOrReconcileAssetAsync(
                        saga, saga.Name, fileName, snapshot.DefaultLocale, context,
                        postMayBeUncertain, ct).ConfigureAwait(false);
                    saga.AssetVersion = createdVersion;
                }
                saga.Phase = Media.MediaUploadSagaPhase.AssetCreated;
                saga.LastError = null;
                PersistSaga(saga, Content.MediaRemoteOutcome.RemoteStateKnown);
            }

            if (saga.Phase is Media.MediaUploadSagaPhase.AssetCreated
                or Media.MediaUploadSagaPhase.ProcessSending)
            {
                saga.Phase = Media.MediaUploadSagaPhase.ProcessSending;
                PersistSaga(saga, Content.MediaRemoteOutcome.RemoteStateKnown);
                // The version is re-read before the first attempt, because a ProcessSending phase
                // can follow a lost processing response.
                var processed = await RequestAssetProcessingAsync(
                    saga, snapshot.DefaultLocale, context, saga.AssetVersion!.Value,
                    reconcileBeforeFirstAttempt: true, ct).ConfigureAwait(false);
                saga.AssetVersion = processed.Version;
                saga.ProcessingRequested = true;
                saga.Phase = Media.MediaUploadSagaPhase.ProcessingRequested;
                saga.LastError = null;
                PersistSaga(saga, Content.MediaRemoteOutcome.RemoteStateKnown);
            }

            // The receipt carries the saga's declared size, not the spool length.
            var receipt = new Content.MediaWriteReceipt(saga.ItemId, saga.BlobId, saga.Size);
            _acceptedAssetWrites[saga.ItemId] = receipt;
            return await PollAcceptedAssetAsync(
                itemId, node, content, pending, context, saga).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            saga.LastError = exception.Message;
            TryPersistSaga(saga);
            ReportMaintenance(saga.ItemId, saga.BlobId, exception.Message);
            ReportLostAssetWriteFromSaga(saga, exception.Message);
            return new ContentFlushFailure(
                saga.ItemId, exception.Message, Content.MediaRemoteOutcome.RemoteStateKnown);
        }
    }

    /// <summary>
    /// Builds the CMA field JSON for a new entry, each value localized under the default locale
    /// only. It also builds the matching (parentId, fieldId, visible text) list. Name, slug, parent
    /// link and sort order are written only when the content type has a matching writable field.
    /// The order is (children + 1) × MaxCopyEntries; with 3 children and a MaxCopyEntries of 10 it
    /// would be 40.
    /// </summary>
    private CreationFields BuildCreationFields(
        ContentfulSpaceSnapshot snapshot, CdaContentType contentType,
        string name, ContentfulSpaceSnapshot.Node parent, Guid parentId)
    {
        var fields = new JsonObject();
        var localValues = new List<(Guid, string, string)>();
        void inField(CdaContentTypeField field, JsonNode value, string visibleText)
        {
            // DeepClone gives this object its own node, since a JsonNode can belong to only one
            // parent.
            var localized = new JsonObject { [snapshot.DefaultLocale] = value.DeepClone() };
            fields[field.Id] = localized;
            localValues.Add((parentId, field.Id, visibleText));
        }

        var nameField = ContentfulNameRole.WrittenTo(contentType, _options.NameFields);
        if (nameField is not null)
            inField(nameField, JsonValue.Create(name)!, name);

        if (Field(_options.SlugField) is { } slugField)
        {
            var slug = Slugify(name);
            inField(slugField, JsonValue.Create(slug)!, slug);
        }

        var parentLinkField = ContentfulPlacement.ParentLinkOf(contentType, _options.ParentField);
        // A parent link is written only when the parent is entry-backed and the content type has a
        // parent link field.
        if (parent.EntrySysId is not null && parentLinkField is not null)
            inField(
                parentLinkField,
                new JsonObject { ["sys"] = new JsonObject
                {
                    ["type"] = "Link", ["linkType"] = "Entry", ["id"] = parent.EntrySysId,
                } },
                ContentfulIds.Format(parentId));

        var order = (parent.Children.Count + 1) * MaxCopyEntries;
        if (Field(_options.SortOrderField) is { } sortField)
            inField(sortField, JsonValue.Create(order)!, order.ToString());

        return new CreationFields(
            fields, localValues, order, nameField, parentLinkField);

        // Exact ordinal id match restricted to writable scalar fields; a null id or no match
        // yields null, and the field is skipped.
        CdaContentTypeField? Field(string? id) =>
            id is not null && contentType.Fields.FirstOrDefault(f =>
                string.Equals(f.Id, id, StringComparison.Ordinal)) is { } field
            && CdaContentTypeField.IsWritableScalar(field)
                ? field : null;
    }

    /// <summary>
    /// Lowercases, turns every non-ASCII letter or digit into '-', trims, and collapses runs.
    /// "Hello, World!" becomes "hello--world-", then "hello--world", then "hello-world". "Ünïcode"
    /// becomes "n-code", and a name with no ASCII letters or digits becomes "page".
    /// </summary>
    private static string Slugify(string name)
    {
        var chars = name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray();
        var slug = new string(chars).Trim('-');
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        return slug.Length == 0 ? "page" : slug;
    }

    /// <summary>
    /// The entry-backed node an item resolves to for a mutation — throwing a clear error for the
    /// read-only projection items (templates, folders, assets) that cannot be written.
    /// </summary>
    private ContentfulSpaceSnapshot.Node RequireEntryNode(Content.ActingSubject actor, ContentfulSpaceSnapshot snapshot, Guid itemId)
    {
        // The admission check runs before the lookup, so an unadmitted actor learns nothing about
        // whether the item exists.
        EnsureAdmitted(actor, itemId);
        var node = snapshot.GetNode(itemId)
                   ?? throw new InvalidOperationException($"Item {itemId} is not part of the Contentful projection.");
        // A null EntrySysId marks a node not backed by an entry.
        if (node.EntrySysId is null)
            throw new NotSupportedException(
                $"'{node.Path}' is a read-only projection item (template/folder/asset); only entries support this operation.");
        return node;
    }

    /// <summary>Throws unless the CMA write path is enabled.</summary>
    private void EnsureWritable()
    {
        // A null _coordinator means the management write path was not configured.
        if (_coordinator is null)
            throw new InvalidOperationException(
                "Contentful provider is read-only: set Contentful:ManagementToken to enable Stage 2 write-back.");
    }

    /// <summary>
    /// Runs the mutation while holding the refresh write gate; the using block disposes the lease
    /// even if the mutation throws.
    /// </summary>
    private void MutateProjection(Action mutation)
    {
        using (EnterRefreshWriteGate())
            mutation();
    }

    private IDisposable EnterRefreshWriteGate()
    {
        // Wait blocks the calling thread until the gate is acquired, so the caller must dispose
        // the returned lease, as MutateProjection does.
        _refreshWriteGate.Wait();
        return new RefreshWriteGateLease(_refreshWriteGate);
    }
}
