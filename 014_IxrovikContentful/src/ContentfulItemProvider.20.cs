/*
 * Attaches a binary to an existing Contentful asset node as a durable, multi-step upload.
 * AttachMediaAsync handles first uploads; AttachMediaCoreAsync also serves replacement when
 * isReplace is true. Each step is recorded in a media saga journal before or after its remote
 * call, so an interrupted upload can be classified by phase. Writes are serialised by a shared
 * refresh gate and a per-item semaphore. Once processing is requested, the caller gets a receipt,
 * while polling and settlement go on in the background through the settlement task registered in
 * _assetSagas.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Media;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider :
    IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    IContentfulCurrentEntries
{
    /// <summary>
    /// Returns the write receipt and the asset version after processing was requested. That version
    /// is null when this call returns an earlier accepted create or when the processing outcome is
    /// uncertain. Non-MediaRemoteWriteException failures that occur before the first saga record,
    /// other than cancellation, are rewrapped as NoRemoteEffect.
    /// </summary>
    private async Task<(Ixrovik.Content.MediaWriteReceipt Receipt, int? SettledVersion)> AttachMediaCoreAsync(
        Ixrovik.Content.ActingSubject actor,
        Guid itemId,
        Ixrovik.Content.MediaContent content,
        Stream data,
        CancellationToken ct,
        bool isReplace)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(data);
        await EnsureCanWriteMediaAsync(
            actor,
            isReplace
                ? Ixrovik.Content.MediaOperation.Replace
                : Ixrovik.Content.MediaOperation.Upload,
            ct);

        var gateway = _gateway
            ?? throw new InvalidOperationException("Contentful media writes are not configured.");
        // Tracks whether this call still holds _refreshWriteGate, so the gate is released exactly
        // once: on a failed item-gate wait, after the settlement is registered, or in the finally
        // block.
        var refreshGateRootAttempted = false;
        await _refreshWriteGate.WaitAsync(ct);
        refreshGateRootAttempted = true;
        // One single-slot semaphore per item id serialises uploads and replaces of the same item.
        // Entries are created on demand and are not removed here.
        var assetGate = _assetWriteGates.GetOrAdd(itemId, _ => new SemaphoreSlim(1, 1));
        try
        {
            // If this wait is cancelled, the item gate was never taken and the finally block below
            // is not yet in scope, so only the refresh gate is released before rethrowing.
            await assetGate.WaitAsync(ct);
        }
        catch
        {
            if (refreshGateRootAttempted)
            {
                _refreshWriteGate.Release();
            }

            throw;
        }

        Guid? previousBlobId = null;
        Ixrovik.Contentful.Cma.CmaCallContext writeContext = default;
        string? assetId = null;
        Guid blobId = default;
        MediaUploadSagaState? sagaState = null;
        TaskCompletionSource<ContentFlushFailure>? ownedSettlement = null;
        var attemptStartedDurableSaga = false;
        try
        {
            ContentfulSpaceSnapshot snapshot = _snapshot ??
                throw new InvalidOperationException("Contentful snapshot is not loaded.");
            Guid nodeId = itemId;
            ContentfulSpaceSnapshot.Node node = snapshot.GetNode(nodeId) ??
                throw new InvalidOperationException($"Pending Contentful media node {itemId} was not found.");

            if (node.AssetSysId is null)
            {
                throw new NotSupportedException(
                    $"'{node.Path}' is not a Contentful asset node.");
            }

            if (isReplace && node.Asset is null)
            {
                throw new InvalidOperationException(
                    $"Contentful asset '{node.Path}' has no processed binary to replace.");
            }

            if (!isReplace && node.Asset is not null)
            {
                throw new InvalidOperationException(
                    $"Contentful asset '{node.Path}' already has a binary; use replace instead.");
            }

            // A repeated create returns the earlier receipt with a null version instead of
            // uploading again. The finally block still releases both gates.
            if (!isReplace && _acceptedAssetWrites.TryGetValue(itemId, out var accepted))
            {
                return (accepted, null);
            }

            // A replace term may legitimately create a second accepted write for
            // the same immutable MediaItem id, because its remote outcome differs.
            // Clear the old pointer first so durable recovery and subsequent
            // creates cannot observe a now-superseded replace receipt.
            if (isReplace)
            {
                _acceptedAssetWrites.TryRemove(itemId, out _);
            }

            var existingSaga = _mediaSagaJournal.Get("contentful", _databaseName, itemId);
            // An unfinished saga blocks a fresh attempt. The phases UploadSending and
            // UploadOutcomeUnknown mean the bytes may or may not have arrived, so they report
            // OutcomeUnknown. Any later phase reports RemoteStateKnown.
            if (existingSaga is not null && existingSaga.Phase != MediaUploadSagaPhase.Complete)
            {
                var outcome = existingSaga.Phase is MediaUploadSagaPhase.UploadSending or
                    MediaUploadSagaPhase.UploadOutcomeUnknown
                    ? MediaRemoteOutcome.OutcomeUnknown
                    : MediaRemoteOutcome.RemoteStateKnown;
                throw new MediaRemoteWriteException(outcome,
                    $"Contentful media item {itemId} already has a durable saga at phase " +
                    $"{existingSaga.Phase}; it must resume from that phase rather than upload again.");
            }

            // Continuations run asynchronously, so a TrySetResult on this task does not run
            // awaiting code inline while this method still holds the item gate.
            ownedSettlement = new TaskCompletionSource<ContentFlushFailure>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _assetSagas[itemId] = ownedSettlement.Task;
            // The refresh gate is held only through the node checks and the registration of the
            // settlement task. After that, the remote work runs under the item gate alone.
            if (refreshGateRootAttempted)
            {
                _refreshWriteGate.Release();
                refreshGateRootAttempted = false;
            }

            var capturedSubject = CaptureSubjectForWrite(actor);
            var credential = await _tokenSelector.SelectAsync(
                capturedSubject,
                CmaOperation.AssetUpload,
                ct);
            writeContext = new Ixrovik.Contentful.Cma.CmaCallContext(capturedSubject);

            // The CMA does not let a complete asset replace its binary together
            // with its metadata, so an update uses two short remote mutations —
            // binary first, metadata second.
            assetId = node.AssetSysId;
            previousBlobId = node.Asset?.BlobId;
            // A replace gets a fresh GUID suffix, so each replace term has its own blob id. A
            // create always uses the suffix "initial", so a repeated create arrives at the same
            // blob id.
            blobId = isReplace
                ? ContentfulIds.AssetUploadBlob(assetId, Guid.NewGuid().ToString("N"))
                : ContentfulIds.AssetUploadBlob(assetId, "initial");
            var pending = await RetainPendingBinaryAsync(itemId, blobId, data, ct);
            // Overwrites any pending binary already stored under this blob id, which a repeated
            // create with the same deterministic id can leave behind.
            _pendingAssetBinaries.AddOrUpdate(blobId, pending, (_, _) => pending);
            if (!isReplace)
            {
                // A deterministic create may repeat after an unknown outcome, so
                // stamp the pending asset fields before the first remote mutation.
                StampPendingAssetFields(
                    snapshot,
                    nodeId,
                    content,
                    blobId,
                    pending.Length);
            }

            // The saga is the durable progress record of this upload.
            sagaState = new MediaUploadSagaState
            {
                ProviderName = "contentful",
                Store = _databaseName,
                ItemId = itemId,
                BlobId = blobId,
                TemplateId = node.TemplateId,
                AssetId = assetId,
                Name = content.Name,
                Extension = content.Extension,
                MimeType = content.MimeType,
                Size = pending.Length,
                AltText = content.AltText,
                Width = content.Width,
                Height = content.Height,
                SpoolPath = pending.Path,
                Phase = MediaUploadSagaPhase.Pending,
                IsReplace = isReplace,
                PreviousBlobId = previousBlobId,
                SubjectKind = capturedSubject.Kind,
                SubjectId = capturedSubject.SubjectId,
                SubjectUserName = capturedSubject.UserName
            };
            // If either record fails to persist, no request has been sent. The spooled binary is
            // therefore dropped and removed from _pendingAssetBinaries before rethrowing.
            try
            {
                // Both capture and the immediate pre-mutation record are persisted
                // before the first byte is sent.
                PersistSaga(sagaState, MediaRemoteOutcome.NoRemoteEffect);
                sagaState.Phase = MediaUploadSagaPhase.UploadSending;
                PersistSaga(sagaState, MediaRemoteOutcome.NoRemoteEffect);
            }
            catch
            {
                // No upload request has been sent yet. Do not leave an unacknowledged
                // pending byte source behind.
                _pendingAssetBinaries.TryRemove(blobId, out _);
                pending.TryDelete();
                throw;
            }
            // From here on, failures are no longer rewrapped as NoRemoteEffect by the outer catch
            // block.
            attemptStartedDurableSaga = true;

            string uploadId;
            try
            {
                // The read stream is disposed as soon as the upload call ends, whether it succeeds
                // or throws.
                using var send = pending.OpenRead();
                uploadId = await gateway.UploadBinaryAsync(send, pending.Length, ct, writeContext);
            }
            catch (Exception ex)
            {
                // Upload request exceptions and incomplete upload response reads are
                // an unresolved outcome: a connection error is not a response. The
                // uploaded bytes may sit at an uncommitted URL.
                sagaState.Phase = MediaUploadSagaPhase.UploadOutcomeUnknown;
                sagaState.LastError = ex.Message;
                TryPersistSaga(sagaState);
                throw RemoteFailure(itemId, blobId, MediaRemoteOutcome.OutcomeUnknown,
                    "Contentful upload response was not acknowledged", ex);
            }
            // Each phase change is persisted on its own, so the journal distinguishes an
            // acknowledged upload from an asset mutation that may be in flight.
            sagaState.UploadId = uploadId;
            sagaState.Phase = MediaUploadSagaPhase.BinaryUploaded;
            PersistSaga(sagaState, MediaRemoteOutcome.RemoteStateKnown);
            sagaState.Phase = MediaUploadSagaPhase.AssetCreateSending;
            PersistSaga(sagaState, MediaRemoteOutcome.RemoteStateKnown);

            // For example, Name "logo" with Extension "png" gives "logo.png", and an empty or null
            // extension gives just "logo".
            var filename = string.IsNullOrEmpty(content.Extension)
                ? content.Name
                : $"{content.Name}.{content.Extension}";
            int version;
            if (isReplace)
            {
                // Replace uses the snapshot's known published version as the base;
                // without one, the asset's own current version is read, falling
                // back to the first version.
                var assetVersion = node.Publication?.KnownVersion
                    ?? await gateway.TryGetAssetVersionAsync(
                        sagaState.AssetId, ct, writeContext)
                    ?? 1;
                version = await gateway.UpdateAssetFileAsync(
                        sagaState.AssetId, content.Name, filename, content.MimeType,
                        sagaState.UploadId!, snapshot.DefaultLocale, assetVersion,
                        ct, writeContext);
                // After the binary update, the snapshot's publication state for this node is
                // marked as modified.
                snapshot.MarkPublicationModified(nodeId);
            }
            else
            {
                // No reconciliation happens before the first attempt, because this path has just
                // uploaded a new binary.
                version = await CreateOrReconcileAssetAsync(
                        sagaState, content.Name, filename, snapshot.DefaultLocale,
                        writeContext, reconcileBeforeFirstAttempt: false, ct);
            }
            sagaState.AssetVersion = version;
            sagaState.Phase = MediaUploadSagaPhase.AssetCreated;
            sagaState.LastError = null;
            PersistSaga(sagaState, MediaRemoteOutcome.RemoteStateKnown);
            sagaState.Phase = MediaUploadSagaPhase.ProcessSending;
            PersistSaga(sagaState, MediaRemoteOutcome.RemoteStateKnown);

            // A processing request targets this version exactly.
            var processing = await RequestAssetProcessingAsync(
                    sagaState, snapshot.DefaultLocale, writeContext, version,
                    reconcileBeforeFirstAttempt: false, ct);
            // Processing can move the asset to a new version, so the saga takes the version that
            // RequestAssetProcessingAsync returned.
            version = processing.Version;
            sagaState.AssetVersion = version;
            sagaState.ProcessingRequested = true;
            sagaState.Phase = MediaUploadSagaPhase.ProcessingRequested;
            sagaState.LastError = null;
            PersistSaga(sagaState, MediaRemoteOutcome.RemoteStateKnown);

            var receipt = new Ixrovik.Content.MediaWriteReceipt(itemId, blobId, pending.Length);
            // Recording the receipt lets a later create of the same item return it through the
            // early-return check above.
            _acceptedAssetWrites[itemId] = receipt;
            _logger.LogInformation(
                "Contentful asset {SysId} accepted as draft ({Bytes} bytes, {Mime}); " +
                "processing triggered.",
                assetId, pending.Length, content.MimeType);
            // Not awaited. Polling of the accepted asset continues after this method returns, and
            // its outcome is routed to ownedSettlement through CompleteSettlementAsync.
            _ = CompleteSettlementAsync(
                PollAcceptedAssetAsync(
                    nodeId, node, content, pending, writeContext, sagaState),
                ownedSettlement,
                itemId);

            // When processing was requested but its outcome is uncertain, no settled version is
            // returned, though the receipt still is.
            return (receipt, processing.UncertainAfterAttempt ? null : version);
        }
        catch (Exception ex)
        {
            // The failure is reported to the settlement owner unchanged.
            var failureOutcome = (ex as MediaRemoteWriteException)?.Outcome
                ?? MediaRemoteOutcome.NoRemoteEffect;
            ownedSettlement?.TrySetResult(new ContentFlushFailure(itemId, ex.Message, failureOutcome));
            // Once a durable saga exists it owns the failure; only failures before
            // that point are wrapped as having no evidence of mutation.
            if (!attemptStartedDurableSaga &&
                ex is not MediaRemoteWriteException and not OperationCanceledException)
            {
                throw new MediaRemoteWriteException(MediaRemoteOutcome.NoRemoteEffect,
                    ex.Message,
                    ex);
            }

            throw;
        }
        finally
        {
            // The refresh gate is still held only when the method returned or failed before the
            // settlement task was registered.
            if (refreshGateRootAttempted)
            {
                _refreshWriteGate.Release();
            }

            assetGate.Release();
        }
    }

    public async Task<(Ixrovik.Content.MediaWriteReceipt Receipt, int? SettledVersion)> AttachMediaAsync(
        Ixrovik.Content.ActingSubject actor, Guid itemId, Ixrovik.Content.MediaContent content,
        Stream data, CancellationToken ct = default)
    {
        var (receipt, version) = await AttachMediaCoreAsync(
            actor, itemId, content, data, ct, isReplace: false);
        // A null version stays null. Otherwise the version from processing is mapped through
        // SettledVersionAfterProcessing before it is returned.
        return (receipt, version is null ? null : SettledVersionAfterProcessing(version.Value));
    }
}
