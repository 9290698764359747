/*
 * Carries the result of preparing a CMS mount settings change: either a ready-made refusal or a
 * ContentMountChange with answer members, optional saved and abandoned callbacks and a Made
 * string. The private constructor is reached only through the three factories, so a refusal never
 * comes with a change. SetUpForAnotherMountKey also keeps the CMS name, code and message of its
 * refusal, so SiteMountKeyHeld can later rebuild that refusal naming the mount that holds the key.
 */
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Integrations.Mounts;

using Microsoft.AspNetCore.Http;
using System.Collections.Frozen;

namespace Ixrovik.Server.ContentMounts.Settings;

public sealed class MountSettingsChange<TSettings>
    where TSettings : class
{
    /// <summary>
    /// One shared empty frozen dictionary, so Answer is never null, even when no answer is given.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoAnswer = FrozenDictionary<string, object?>.Empty;

    /// <summary>
    /// Set only by SetUpForAnotherMountKey; SiteMountKeyHeld throws while it is empty.
    /// </summary>
    private readonly (string Cms, string Code, string Message)? _siteRefusal;

    private MountSettingsChange(
        IResult? refusal,
        ContentMountChange? change,
        IReadOnlyDictionary<string, object?>? answer,
        Func<MountSettingsTarget<TSettings>, CancellationToken, Task>? saved,
        Func<CancellationToken, Task>? abandoned,
        string? made,
        string? siteMountKey = null,
        (string Cms, string Code, string Message)? siteRefusal = null)
    {
        Refusal = refusal;
        Change = change;
        Answer = answer ?? NoAnswer;
        Saved = saved;
        Abandoned = abandoned;
        Made = made;
        SiteMountKey = siteMountKey;
        _siteRefusal = siteRefusal;
    }

    public IResult? Refusal { get; }

    public ContentMountChange? Change { get; }

    public IReadOnlyDictionary<string, object?> Answer { get; }

    public Func<MountSettingsTarget<TSettings>, CancellationToken, Task>? Saved { get; }

    public Func<CancellationToken, Task>? Abandoned { get; }

    public string? Made { get; }

    public string? SiteMountKey { get; }

    /// <summary>
    /// Only the refusal is set: Change, callbacks and Made stay null and Answer is empty. A null
    /// refusal throws.
    /// </summary>
    public static MountSettingsChange<TSettings> Refused(IResult refusal)
        => new(refusal ?? throw new ArgumentNullException(nameof(refusal)), null, null, null, null, null);

    /// <summary>A site mount key this change cannot take, answered about the CMS whose screen is asking and naming the key.</summary>
    public static MountSettingsChange<TSettings> SetUpForAnotherMountKey(string cmsName, string siteMountKey, string code, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // The key stored and answered is the Value MountKey.Parse gives, not the raw argument.
        string key = MountKey.Parse(siteMountKey).Value;

        return new(
            MountSettingsAnswers.Refused(
                cmsName,
                StatusCodes.Status422UnprocessableEntity,
                code,
                message,
                (MountSettingsAnswers.SiteMountKeyMember, key)),
            null, null, null, null, null,
            siteMountKey: key,
            siteRefusal: (cmsName, code, message));
    }

    /// <summary>
    /// Refusal stays null here, so a change made by this factory always goes ahead. A null change
    /// throws.
    /// </summary>
    public static MountSettingsChange<TSettings> Of(
        ContentMountChange change,
        IReadOnlyDictionary<string, object?>? answer = null,
        Func<MountSettingsTarget<TSettings>, CancellationToken, Task>? saved = null,
        Func<CancellationToken, Task>? abandoned = null,
        string? made = null)
        => new(null, change ?? throw new ArgumentNullException(nameof(change)), answer, saved, abandoned, made);

    /// <summary>The answer for a site mount key another mount already holds, naming the holder.</summary>
    internal IResult SiteMountKeyHeld(string holder)
    {
        // Only a change from SetUpForAnotherMountKey has a site refusal to rebuild.
        if (_siteRefusal is not { } siteRefusal)
            throw new InvalidOperationException("The change states no site mount key.");

        (string cms, string code, string message) = siteRefusal;

        // Same 422 refusal as before, but the holder is appended after a space and the key goes
        // under existingMountKey. For example, "Key in use." with holder "main" gives "Key in use.
        // main".
        return MountSettingsAnswers.Refused(
            cms,
            StatusCodes.Status422UnprocessableEntity,
            code,
            message + " " + holder,
            (MountSettingsAnswers.HoldingMountKeyMember, SiteMountKey));
    }
}
