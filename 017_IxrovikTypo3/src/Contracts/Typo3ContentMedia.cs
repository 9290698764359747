using System.Globalization;
using System.Net;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Media;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Ixrovik.Typo3.Writes;
using Ixrovik.Users;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The media capability for TYPO3's own files, which live in the folders of its file storages. It reads a file's
/// facts, its preview address and its public bytes, and it uploads, replaces and deletes files through the connector
/// as the linked backend user.
///
/// TYPO3 keeps files outside its workspaces, so a replaced or deleted file is live at once on every page that shows
/// it. Every replace or deletion is therefore fenced by the revision the file was read at. An agent may not replace a
/// file that pages use, or one whose use cannot be read. A public copy is read only from the mounted site's own origin.
/// </summary>
internal sealed class Typo3ContentMedia(Typo3StoreReads reads, MountReader reader, Typo3Writes writes) : IContentMedia
{
    private readonly Typo3StoreReads reads = reads ?? throw new ArgumentNullException(nameof(reads));

    private readonly MountReader reader = reader ?? throw new ArgumentNullException(nameof(reader));

    /// <summary>
    /// The constructor rejects null dependencies, so later members can use them unchecked.
    /// </summary>
    private readonly Typo3Writes writes = writes ?? throw new ArgumentNullException(nameof(writes));

    /// <summary>The table of TYPO3's file storages, which an upload is addressed to.</summary>
    private const string StorageTable = "sys_file_storage";

    /// <summary>Just under twelve mebibytes: the Ixrovik connector's own per-request ceiling.</summary>
    internal const long MaxFileBytes = 12_579_840;

    /// <summary>
    /// MaxFileBytes &gt;&gt; 20 rounds down to whole mebibytes. 12,579,840 / 1,048,576 is about
    /// 11.997, so the message reads "11 MiB".
    /// </summary>
    internal static readonly string TooLargeReason = string.Create(
        CultureInfo.InvariantCulture,
        $"The file is larger than TYPO3's Ixrovik connector takes in one request ({MaxFileBytes >> 20} MiB); nothing was sent.");

    internal const string FenceRequiredReason =
        "TYPO3 replaces or deletes a file only against the revision it was read at; reload the file and try again. Nothing was changed.";

    internal const string PublicImmediatelyWarning =
        "TYPO3 keeps files outside its workspaces: this change is live on the public site at once, on every page that shows the file.";

    internal const string AgentReplaceReason =
        "An agent may not replace a file TYPO3 pages use: TYPO3 keeps files outside its workspaces, so the new bytes "
        + "would be live at once on every page that shows it. Replace it yourself, or upload the new file and use "
        + "that one. Nothing was changed.";

    /// <summary>How long reading a file's public copy may take before it is cancelled.</summary>
    internal static readonly TimeSpan PublicReadTimeout = TimeSpan.FromSeconds(60);

    /// <summary>What this capability promises for each media operation.</summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new StoreOperationCapability(ContentOperation.MediaUpload, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MediaReplace, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MediaDelete, OperationGuarantee.Atomic)
    ];

    public ContentMediaBinary? OpenBinary(ContentRef reference)
    {
        // A file without a public copy on this origin has no binary at all, so null covers both a
        // missing file and an unreadable copy.
        if (File(reference, "OpenBinary") is not { File: { } facts } file
            || PublicAddressOf(facts) is not { } address)
        {
            return null;
        }

        return new ContentMediaBinary(
            Exact(reference, file),
            MimeTypeOf(facts),
            () => Typo3StoreReads.Run(() => BytesAsync(address, facts.Size)),
            RevisionOf(file),
            facts.Size,
            facts.Name);
    }

    public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Facts and preview accept moving references; the binary does not.
        if (File(reference, "PreviewAddressOf", allowMoving: true) is not { File: { } facts } file)
        {
            return null;
        }

        return PreviewOf(reference, facts, options);
    }

    public ContentMediaFacts? FactsOf(ContentRef reference)
    {
        if (File(reference, "FactsOf", allowMoving: true) is not { File: not null } file)
        {
            return null;
        }

        return FactsOf(Exact(reference, file), file);
    }

    public ContentMediaFolderType FolderType()
        => ContentMediaFolderType.Untyped;

    public ContentMediaAltText AltText()
        => ContentMediaAltText.OnImageValue;

    public async Task<MutationOutcome> UploadAsync(ContentMediaUpload request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // TYPO3 files only under a folder of a file storage: never above them, so a medium without a folder is
        // refused before any reading -- the calling user's own file mounts are checked by TYPO3 inside the write.
        if (request.Folder is not { } folderRef)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                "TYPO3 keeps its files in folders of its file storages: name the folder the upload goes into.");
        }

        if (!Owns(folderRef))
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, "This folder does not belong to this TYPO3 mount.");
        }

        if (!reader.Reads)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                "TYPO3 is read only as your own linked backend user; open this item in your own view.");
        }

        // No remembered pointer: the file does not exist until the upload lands, so its containing folder serves as
        // the reference until the new file's address is known; the calling user's own file mounts are checked by
        // TYPO3 inside the write.
        if (await reads.FolderAsync(folderRef.ItemId, cancellationToken).ConfigureAwait(false) is not { } folder)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                "This is no folder of this TYPO3 mount's file storages. Nothing was uploaded.");
        }

        // A null here means the stream passed MaxFileBytes and was abandoned before anything was
        // sent.
        if (await BytesOfAsync(request.Data, cancellationToken).ConfigureAwait(false) is not { } data)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, TooLargeReason);
        }

        // Emptiness is checked after reading, since a stream's length is not known beforehand.
        if (data.Length == 0)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural,
                "The file is empty; TYPO3 takes no empty upload. Nothing was uploaded.");
        }

        var name = FileNameOf(request.Name, request.FileName);
        // The folder stands in as the reference until the new file's uid is known; it is what
        // uncertain outcomes point at.
        var placeholder = folderRef.WithVersion(VersionSelector.Unversioned).WithNativeId(folder.ToString());
        var send = await writes.RunAsync(
            RecordAddress.Of(StorageTable, folder.Storage),
            fence: null,
            endpoint: "media",
            MediaRequest.UploadOf(folder.Storage, folder.Identifier, name, data),
            reader.User,
            answer => answer.Uid is { } uid ? answer.TokenOf("sys_file", uid, 0) : null,
            null,
            cancellationToken).ConfigureAwait(false);
        // Committed means TYPO3 holds the change but the answer is gone, so the new file cannot be
        // named; it is reported as uncertain with the mutation key, not as a failure.
        if (send is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return send is MutationSendResult<MutationAnswer>.Committed committed
                ? MadeUnnamed(placeholder, committed.MutationId, committed.Reason)
                : Typo3WriteAnswers.Of(send, placeholder, ContentOperation.MediaUpload, "folder");
        }

        // The answer must name the new file; what Ixrovik reports is that file, addressed and stamped by TYPO3's
        // own answer.
        if (answered.Answer.Uid is not { } made || !RecordAddress.IsUid(made))
        {
            return MadeUnnamed(placeholder, answered.MutationId,
                "TYPO3 saved the upload without naming the new file, so Ixrovik cannot point to it; look for it in "
                + "the folder in TYPO3.");
        }

        var address = RecordAddress.Of("sys_file", made);
        Typo3Item? created;
        try
        {
            // CancellationToken.None here and below: the upload has already landed, so a late
            // cancellation must not hide the new file from the receipt.
            var identity = await reads.Identities.BindAsync([address], CancellationToken.None).ConfigureAwait(false);
            // A uid that cannot be bound to an Ixrovik id conflicts with a known item; the file
            // exists, so this is again uncertain rather than failed.
            if (!identity.TryGetValue(address, out var createdId))
            {
                return MadeUnnamed(placeholder, answered.MutationId,
                    "TYPO3 saved the file, but its identity conflicts with another item Ixrovik knows; an "
                    + "administrator resolves it in TYPO3.");
            }

            // The new file read on its own read path, for its facts and its token.
            created = await reads.FreshAsync(reader, createdId, 0, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return MadeUnnamed(placeholder, answered.MutationId,
                "TYPO3 saved the upload, but Ixrovik could not read the new file just now; look for it in the "
                + "folder in TYPO3.");
        }

        var containsNew = new ContentRef(
            reads.StoreId,
            reads.IdOf(address),
            request.Locale,
            VersionSelector.Unversioned).WithNativeId(address.ToString());
        // TYPO3's answer token for the new file, else the one just read.
        var containsRevision = answered.Answer.TokenOf("sys_file", made, 0) ?? created?.Coordinate(0)?.Token;
        // Without readable facts, the receipt is built from what was sent: the request's MIME type
        // or the generic one, the byte count, and the name's extension.
        var containsData = created?.File != null
            ? FactsOf(containsNew, created)
            : new ContentMediaFacts(
                containsNew,
                "sys_file",
                MimeTypeOr(request.MimeType),
                data.Length,
                ExtensionOf(name),
                null,
                null,
                previewAddress: null,
                alternateText: null,
                caption: null);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.MediaUpload,
            containsNew,
            new UndoAvailability.Unavailable("An upload is not undone; delete the file instead."),
            string.IsNullOrEmpty(containsRevision) ? null : RevisionToken.From(containsRevision),
            warnings: WarningsOf(answered),
            isConfirmed: true,
            media: containsData));
    }

    public async Task<MutationOutcome> ReplaceAsync(ContentRef medium, ContentMediaReplacement replacement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);
        ArgumentNullException.ThrowIfNull(replacement);
        var (file, refusal) = await WritableFileAsync(medium, replacement.Expected, forDelete: false, cancellationToken)
            .ConfigureAwait(false);
        if (refusal != null)
        {
            return refusal;
        }

        // An agent may replace nothing TYPO3 pages use: the new bytes would be live at once on every page that shows
        // the file.
        if (AgentCallScope.IsActive && await AgentRefusalAsync(file!).ConfigureAwait(false) is { } agent)
        {
            return agent;
        }

        // TYPO3 keeps a replaced file's name, so the new file must keep its type.
        if (!IsSameFileType(file!.File!.Extension, ExtensionOf(replacement.FileName)))
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, KeepsItsTypeReason(file.File!.Extension!));
        }

        if (await BytesOfAsync(replacement.Data, cancellationToken).ConfigureAwait(false) is not { } data)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, TooLargeReason);
        }

        if (data.Length == 0)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural,
                "The file is empty; TYPO3 takes no empty replacement. Nothing was changed.");
        }

        var exact = Exact(medium, file);
        var uid = file.Address.Uid;
        var send = await writes.RunAsync(
            file.Address,
            fence: replacement.Expected.Value,
            endpoint: "media",
            MediaRequest.ReplaceOf(uid, data, replacement.Expected.Value),
            reader.User,
            answer => answer.TokenOf("sys_file", uid, 0),
            null,
            cancellationToken).ConfigureAwait(false);
        // Only an answer that still carries its receipt takes TYPO3's token straight from the
        // answer. Every other confirmed outcome re-reads for it below.
        if (send is MutationSendResult<MutationAnswer>.Answered { Answer.ReceiptIsUnavailable: false } answered)
        {
            // TYPO3 answered with its receipt: the file is read again for its new facts; the token is TYPO3's own.
            var after = await ReadAgainAsync(file).ConfigureAwait(false);
            var revision = answered.Answer.TokenOf("sys_file", uid, 0);
            var replacedData = after?.File != null
                ? FactsOf(exact, after)
                : new ContentMediaFacts(exact, "sys_file", MimeTypeOr(replacement.MimeType), data.Length,
                    file.File?.Extension, null, null, previewAddress: null, alternateText: null, caption: null);
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.MediaReplace,
                exact,
                new UndoAvailability.Unavailable("A replaced file is not put back; replace it again with the earlier file."),
                revision is null ? null : RevisionToken.From(revision),
                warnings: WarningsOf(answered),
                isConfirmed: true,
                media: replacedData));
        }

        // Reached for an Answered without a receipt and for any Committed send. Both mean the
        // change happened, so this is a success with a re-read token.
        if (send is MutationSendResult<MutationAnswer>.Answered or MutationSendResult<MutationAnswer>.Committed)
        {
            // TYPO3 confirms the change but holds no receipt: the file is read again for its new token and facts.
            var reread = await ReadAgainAsync(file).ConfigureAwait(false);
            var rereadRevision = reread?.Coordinate(0)?.Token;
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.MediaReplace,
                exact,
                new UndoAvailability.Unavailable("A replaced file is not put back; replace it again with the earlier file."),
                string.IsNullOrEmpty(rereadRevision) ? null : RevisionToken.From(rereadRevision),
                warnings:
                [
                    "TYPO3 confirms the file was replaced but no longer holds the receipt; Ixrovik read the file again.",
                    PublicImmediatelyWarning
                ],
                isConfirmed: true,
                media: reread?.File != null ? FactsOf(exact, reread) : null));
        }

        // A "Changed" refusal means the cached revision is stale, so the file is dropped from the
        // read cache and the next read sees TYPO3's current state.
        if (send is MutationSendResult<MutationAnswer>.Refused { Refusal: { } refused } && refused.Is("Changed"))
        {
            reads.Forget([file.Id]);
        }

        return Typo3WriteAnswers.Of(send, exact, ContentOperation.MediaReplace, "file");
    }

    public async Task<MutationOutcome> DeleteAsync(ContentRef medium, RevisionToken expected, bool permanent = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);
        var (file, refusal) = await WritableFileAsync(medium, expected, forDelete: true, cancellationToken)
            .ConfigureAwait(false);
        if (refusal != null)
        {
            return refusal;
        }

        var exact = Exact(medium, file!);
        var uid = file!.Address.Uid;
        var send = await writes.RunAsync(
            file.Address,
            fence: null,
            endpoint: "media",
            MediaRequest.DeleteOf(uid, expected.Value),
            reader.User,
            _ => null,
            null,
            cancellationToken).ConfigureAwait(false);
        if (send is not (MutationSendResult<MutationAnswer>.Answered or MutationSendResult<MutationAnswer>.Committed))
        {
            if (send is MutationSendResult<MutationAnswer>.Refused { Refusal: { } refused } && refused.Is("Changed"))
            {
                reads.Forget([file.Id]);
            }

            return Typo3WriteAnswers.Of(send, exact, ContentOperation.Delete, "file");
        }

        // After a confirmed delete the cached item is dropped, so no later read serves the deleted
        // file.
        reads.Forget([file.Id]);
        List<string> warnings = send is MutationSendResult<MutationAnswer>.Answered answered
            ? [.. WarningsOf(answered)]
            : ["TYPO3 confirms the file was deleted but no longer holds the receipt.", PublicImmediatelyWarning];
        // A non-permanent delete still deletes outright, so the caller is warned rather than told
        // a restorable copy exists.
        if (!permanent)
        {
            warnings.Add(
                "TYPO3 keeps no restorable copy of a file deleted through Ixrovik: the file was deleted outright.");
        }

        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Delete,
            exact,
            new UndoAvailability.Unavailable(
                "TYPO3 does not restore a deleted file through Ixrovik; upload it again if it is wanted."),
            newRevision: null,
            warnings: warnings,
            isConfirmed: true));
    }

    /// <summary>
    /// The file a write to the medium would act on, or the outcome that turns it away: a reference of another store,
    /// a reader without a linked backend user, a record that is no readable file, a missing or foreign revision and a
    /// missing right are all refused here rather than sent.
    /// </summary>
    private async Task<(Typo3Item? File, MutationOutcome? Refusal)> WritableFileAsync(
        ContentRef medium,
        RevisionToken? expected,
        bool forDelete,
        CancellationToken cancellationToken)
    {
        if (!Owns(medium))
        {
            return (null, Refuse(MutationOutcome.RejectionKind.Applicability,
                "This medium does not belong to this TYPO3 mount."));
        }

        if (!reader.Reads)
        {
            return (null, Refuse(MutationOutcome.RejectionKind.Applicability,
                "TYPO3 is read only as your own linked backend user; open this item in your own view."));
        }

        // The pages root and a locale with no TYPO3 language never reach the read, so they fall
        // through to the "no TYPO3 file" refusal below.
        Typo3Item? created = medium.ItemId == reads.PagesRoot || reads.LanguageOf(medium.Locale) is not { } language
            ? null
            : await reads.ItemAsync(reader, medium.ItemId, language, cancellationToken).ConfigureAwait(false);
        if (created is not { Kind: Typo3ItemKind.File, File: not null } file)
        {
            return (null, Refuse(MutationOutcome.RejectionKind.Applicability,
                "This is no TYPO3 file, or your backend user may not read it in their file mounts. Nothing was changed."));
        }

        // A write without a read revision is refused outright: files are live at once, so nothing
        // is sent unfenced.
        if (expected is null)
        {
            return (null, Refuse(MutationOutcome.RejectionKind.Applicability, FenceRequiredReason));
        }

        // The remembered revision must be a token for this very file: one for another record is incompatible.
        if (RevisionTokens.Read(expected.Value) is not { Table: "sys_file" } token
            || token.Uid != file.Address.Uid)
        {
            return (null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
        }

        // Deleting and replacing are separate rights in TYPO3's file mounts; each is asked for on its own.
        var access = file.Coordinate(0)?.Access;
        // Replace needs the Edit grant and delete needs the Delete grant. A missing access
        // coordinate fails both patterns, so an unknown right is refused.
        if (forDelete ? access is not { Delete: true } : access is not { Edit: true })
        {
            return (null, Refuse(MutationOutcome.RejectionKind.Applicability, forDelete
                ? "Your TYPO3 backend user may not delete this file (FAL's file rights in your file mounts). "
                  + "Nothing was deleted."
                : "Your TYPO3 backend user may not replace this file (FAL's file rights in your file mounts). "
                  + "Nothing was changed."));
        }

        return (file, null);
    }

    /// <summary>
    /// Whether an agent is turned away from a file: TYPO3 keeps files outside its content elements' editing
    /// workspaces, so a replaced file is live at once on every page that shows it, with no sign in the workspace, the
    /// page tree or a workspace preview. The read runs again, so a file since deleted is refused here rather than sent;
    /// only a read that shows the file unused lets the agent on.
    /// </summary>
    private async Task<MutationOutcome?> AgentRefusalAsync(Typo3Item file)
    {
        var fresh = await ReadAgainAsync(file).ConfigureAwait(false);
        // Only a fresh read whose usage is present and not in use lets the agent through. A failed
        // read, a vanished file or unreadable usage all refuse.
        return fresh?.Coordinate(0)?.Usage is { } usage && !usage.IsInUse()
            ? null
            : Refuse(MutationOutcome.RejectionKind.Applicability, AgentReplaceReason);
    }

    /// <summary>
    /// The record at a file reference: a reference this store did not produce is nothing, and so is a moving one
    /// unless the caller allows it.
    /// </summary>
    private Typo3Item? File(ContentRef reference, string member, bool allowMoving = false)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A foreign reference, a moving one unless allowed, the pages root and a locale without a
        // TYPO3 language all give null before any read.
        if (!Owns(reference) || reference.IsMoving && !allowMoving
            || reference.ItemId == reads.PagesRoot || reads.LanguageOf(reference.Locale) is not { } language)
        {
            return null;
        }

        var item = reads.Point(reader, reference.ItemId, language, member);
        // A record that is not a file, or has no file facts, is treated like no record.
        return item is { Kind: Typo3ItemKind.File, File: not null } ? item : null;
    }

    /// <summary>The file read again on its own read path, so a token and a grant are never taken across a failure.</summary>
    private async Task<Typo3Item?> ReadAgainAsync(Typo3Item file)
    {
        // The cache entry is dropped first, so the read cannot return the revision or grant from
        // before the write.
        reads.Forget([file.Id]);
        try
        {
            // The read runs with CancellationToken.None, so a cancelled caller still gets the
            // state after a write that already happened.
            return await reads.FreshAsync(reader, file.Id, 0, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>TYPO3's own facts; a public copy is named only for a file whose public path it is.</summary>
    private ContentMediaFacts FactsOf(ContentRef exact, Typo3Item file)
    {
        var facts = file.File!;
        var preview = PublicAddressOf(facts) is not null
            ? PreviewOf(exact, facts, ContentMediaPreviewOptions.Default)
            : null;
        return new ContentMediaFacts(
            exact,
            "sys_file",
            MimeTypeOf(facts),
            Math.Max(0L, facts.Size),
            string.IsNullOrWhiteSpace(facts.Extension) ? null : facts.Extension,
            facts.Width > 0 ? facts.Width : null,
            facts.Height > 0 ? facts.Height : null,
            preview,
            file.Coordinate(0)?.Fields is { } cell
            && cell.TryGetValue("alternative", out var alt) && alt.ValueKind == System.Text.Json.JsonValueKind.String
                ? alt.GetString() is { Length: > 0 } value ? value : null
                : null,
            caption: null);
    }

    /// <summary>Ixrovik's own media address for the file, given only for a file with a public copy.</summary>
    private string? PreviewOf(ContentRef reference, FileFacts facts, ContentMediaPreviewOptions options)
        => PublicAddressOf(facts) is null
            ? null
            : ContentMediaPreview.BuildUrl(
                new ContentEditCoordinate(new ContentItemAddress(reads.StoreId, reference.ItemId),
                    reference.Locale, 0),
                new MediaUrlOptions
                {
                    MaxWidth = options.MaxWidth,
                    MaxHeight = options.MaxHeight,
                    Width = options.Width,
                    Height = options.Height,
                    Thumbnail = options.Thumbnail,
                    BackgroundColor = options.BackgroundColor,
                    IncludeServerUrl = options.IncludeServerUrl,
                    ProtectUrl = options.ProtectUrl
                },
                options.Origin);

    /// <summary>
    /// The file's address on its serving file store, which Ixrovik fetches only from this server's own origin -- a
    /// file store served from another host is not read at its own address.
    /// </summary>
    private Uri? PublicAddressOf(FileFacts facts)
    {
        // A file TYPO3 marks missing has no public copy even when a URL is recorded.
        if (string.IsNullOrWhiteSpace(facts.PublicUrl) || facts.Missing)
        {
            return null;
        }

        // A relative PublicUrl resolves against the connector's base; an absolute one stands as
        // given and is then held to the same origin.
        if (!Uri.TryCreate(reads.Client.BaseUri, facts.PublicUrl, out var address))
        {
            return null;
        }

        // The connector's own endpoint is never the file's public copy.
        return string.Equals(address.GetLeftPart(UriPartial.Authority), reads.Client.BaseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
               && !address.AbsolutePath.Contains("/typo3/ixrovik/v1/", StringComparison.Ordinal)
            ? address
            : null;
    }

    /// <summary>The file's bytes read from its public copy, or nothing when the copy is not there or not read in time.</summary>
    private async Task<Stream?> BytesAsync(Uri address, long recordedSize)
    {
        using var timeout = new CancellationTokenSource(PublicReadTimeout);
        try
        {
            var answer = await reads.Client.GetPublicAsync(
                address,
                recordedSize > 0 ? recordedSize : MaxFileBytes,
                timeout.Token).ConfigureAwait(false);
            // Any status other than 200 counts as no copy. The stream wraps the body read-only.
            return answer is { Status: HttpStatusCode.OK } ? new MemoryStream(answer.Body, writable: false) : null;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // The read's own timeout: a file that could not be read in time is simply not there, which is what a
            // missing copy means everywhere else.
            return null;
        }
    }

    /// <summary>
    /// The outcome for an upload TYPO3 saved but Ixrovik cannot point to: the file is in TYPO3, and the receipt hands
    /// the operator the mutation's key to follow instead of telling them to upload again.
    /// </summary>
    private static MutationOutcome.Uncertain MadeUnnamed(ContentRef folder, Guid mutationId, string reason)
        => new(
            new MutationReceipt(
                ContentOperation.MediaUpload,
                folder,
                new UndoAvailability.Unavailable(reason),
                warnings: [reason, PublicImmediatelyWarning],
                isConfirmed: false),
            MutationProbeHandle.From("ty1-mutation:" + mutationId.ToString("D", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The warnings of an answered change: a recovered answer says so, and every change warns that it is live on the
    /// public site at once.
    /// </summary>
    private static string[] WarningsOf(MutationSendResult<MutationAnswer>.Answered answered)
    {
        var warnings = new List<string>();
        if (answered.Recovered)
        {
            warnings.Add(
                "TYPO3's answer to this change was lost on the way; Ixrovik asked TYPO3 and it confirmed the change.");
        }

        warnings.Add(PublicImmediatelyWarning);
        return warnings.ToArray();
    }

    /// <summary>The file's own answer token, which a fenced write requires -- so its absence speaks for itself.</summary>
    private RevisionToken? RevisionOf(Typo3Item file)
        => file.Coordinate(0)?.Token is { Length: > 0 } token ? RevisionToken.From(token) : null;

    private ContentRef Exact(ContentRef reference, Typo3Item file)
        => reference.WithVersion(VersionSelector.Unversioned).WithNativeId(file.Address.ToString());

    /// <summary>TYPO3's own content type, or a generic one where it names none.</summary>
    private static string MimeTypeOf(FileFacts facts) => MimeTypeOr(facts.MimeType);

    private static string MimeTypeOr(string? mimeType)
        => string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType;

    private static string? ExtensionOf(string name)
    {
        // The dot must not be first or last. "photo.JPG" gives "JPG"; ".htaccess" and "name." give
        // null.
        var dot = name.LastIndexOf('.');
        return dot <= 0 || dot >= name.Length - 1 ? null : name[(dot + 1)..];
    }

    /// <summary>
    /// Whether two file types are one: stored extensions carry their own spelling ("jpeg", "jpe", "tiff"), and the
    /// same file must replace the same file whichever spelling the request arrives in.
    /// </summary>
    internal static bool IsSameFileType(string? stored, string? replacement)
    {
        // Case is ignored. "JPEG" against "jpg" matches; "png" against "jpg" does not.
        static string Spelled(string extension) => extension.ToLowerInvariant() switch
        {
            "jpeg" or "jpe" => "jpg",
            "tiff" => "tif",
            var other => other
        };

        // If either side lacks an extension the types count as the same.
        return string.IsNullOrEmpty(replacement) || string.IsNullOrEmpty(stored)
            || Spelled(stored) == Spelled(replacement);
    }

    private static string KeepsItsTypeReason(string extension)
        => "TYPO3 keeps a replaced file's name, so the new file must be a ." + extension
           + " file too; upload a file of another type as a new file. Nothing was changed.";

    /// <summary>
    /// The name the upload is sent under: the requested name with the file's extension, kept to letters, digits, '-',
    /// '.' and '_', at most 200 characters, and "file" where nothing is left.
    /// </summary>
    internal static string FileNameOf(string? requested, string fileName)
    {
        var extension = ExtensionOf(fileName);
        var wanted = requested!.Trim();
        // The extension is appended unless already present, ignoring case: "Logo" with "a.png"
        // becomes "Logo.png".
        if (extension is not null && !wanted.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
        {
            wanted = wanted + "." + extension;
        }

        // Every other character becomes '_' and leading dots are removed, so "my photo!.png"
        // becomes "my_photo_.png".
        var safe = new string(wanted.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray())
            .TrimStart('.');
        // Runs of underscores collapse to one: "a___b" becomes "a_b".
        while (safe.Contains("__", StringComparison.Ordinal))
        {
            safe = safe.Replace("__", "_", StringComparison.Ordinal);
        }

        // The cut at 200 characters can drop the appended extension.
        if (safe.Length > 200)
        {
            safe = safe[..200];
        }

        // A name of only '_' and '.' falls back to "file" plus the extension, for example
        // "file.png".
        return safe.Length == 0 || safe.Trim('_', '.').Length == 0 ? "file" + (extension is null ? "" : "." + extension) : safe;
    }

    /// <summary>The whole upload, within the same ceiling the request is refused above -- or no upload at all.</summary>
    private static async Task<byte[]?> BytesOfAsync(Stream data, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = await data.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before the chunk is written, so a stream of exactly MaxFileBytes is
            // accepted and the first byte past it returns null. No partial upload is ever handed
            // on.
            if (buffer.Length + read > MaxFileBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private bool Owns(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The store ids are compared ordinally, so they must match exactly, including case.
        return StringComparer.Ordinal.Equals(reference.StoreId, reads.StoreId);
    }

    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message)
        => new(kind, message);
}
