using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// A mount's reader: either the service account, which stands for the mount and may act for the
/// people the mount's store grants, or one person's reader, which is their own Umbraco account and
/// answers for that person alone. A person's reader never inherits the service account's rights.
/// </summary>
internal sealed class UmbracoReader
{
    /// <summary>The single reader key shared by every service-account instance of a mount.</summary>
    private const string ServiceKey = "service";

    /// <summary>Every person's reader key begins with this and the stable subject id.</summary>
    private const string PersonPrefix = "person:";

    // Only the service account's reader holds these.
    private readonly MountIdentity? _mount;

    private readonly IServiceReadGrants? _grants;

    // Set on a reader that answers for one person only: a person's own reader, or a service reader
    // keyed to one granted person (ForGrantedPerson).
    private readonly string? _answersFor;

    private UmbracoReader(
        string key,
        UmbracoGateways gateways,
        string? personId,
        string? answersFor,
        MountIdentity? mount,
        IServiceReadGrants? grants)
    {
        Key = key;
        Gateways = gateways ?? throw new ArgumentNullException(nameof(gateways));
        PersonId = personId;
        _answersFor = answersFor;
        _mount = mount;
        _grants = grants;
    }

    /// <summary>The service account, which stands for the mount and may act for any person the mount's store grants.</summary>
    /// <param name="gateways">The account on whose behalf this reader reads.</param>
    /// <param name="mount">The mount's identity, checked against its store's grants when a person asks.</param>
    /// <param name="grants">The grants the mount's store holds.</param>
    internal static UmbracoReader Service(
        UmbracoGateways gateways,
        MountIdentity mount,
        IServiceReadGrants grants)
    {
        return new UmbracoReader(ServiceKey, gateways, personId: null, answersFor: null, mount ?? throw new ArgumentNullException(nameof(mount)), grants);
    }

    /// <summary>One person's reader, which is their own Umbraco account and nothing lesser.</summary>
    /// <param name="subjectId">The person's stable subject id.</param>
    /// <param name="linkIncarnation">The incarnation of the link the account was read under, so a relink opens a fresh keyed reader.</param>
    /// <param name="gateways">The user's own account.</param>
    internal static UmbracoReader Person(string subjectId, long linkIncarnation, UmbracoGateways gateways)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            throw new ArgumentException("A person's reader needs the person's stable subject id.", nameof(subjectId));
        }

        return new UmbracoReader(
            PersonKey(subjectId, linkIncarnation),
            gateways,
            personId: subjectId,
            answersFor: subjectId,
            mount: null,
            grants: null);
    }

    /// <summary>The key of the person's one reader under one link incarnation.</summary>
    internal static string PersonKey(string subjectId, long linkIncarnation)
    {
        // The invariant-culture digits form of the incarnation, so the key is stable everywhere.
        return PersonPrefix + subjectId + "@" + linkIncarnation.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Whether a key is one of the person's readers, under any incarnation.</summary>
    internal static bool IsPersonKeyOf(string readerKey, string subjectId)
    {
        // The trailing "@" keeps "person:ab" from matching a key of "person:abc"; only a non-empty
        // run of digits may follow it.
        string prefix = PersonPrefix + subjectId + "@";
        return readerKey.Length > prefix.Length
            && readerKey.StartsWith(prefix, StringComparison.Ordinal)
            && readerKey.AsSpan(prefix.Length).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    /// <summary>
    /// The test of the person's readers under incarnations before the one the key names, or null
    /// when the key is not one of a link's.
    /// </summary>
    internal static Func<string, bool>? EarlierLinksOf(string readerKey)
    {
        if (!readerKey.StartsWith(PersonPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The last "@" splits off the incarnation, so a subject id that itself holds "@" still
        // yields the right person prefix.
        int at = readerKey.LastIndexOf('@');
        if (at <= PersonPrefix.Length || !TryIncarnation(readerKey.AsSpan(at + 1), out long incarnation))
        {
            return null;
        }

        // The prefix keeps its "@", so only readers of this same subject compare; "person:a@5"
        // yields a test that matches "person:a@3" but not "person:a@7" or "person:ab@3".
        string person = readerKey[..(at + 1)];
        return key => key.Length > person.Length
            && key.StartsWith(person, StringComparison.Ordinal)
            && TryIncarnation(key.AsSpan(person.Length), out long incarnationOfKey)
            && incarnationOfKey < incarnation;
    }

    /// <summary>
    /// NumberStyles.None admits digits alone: no sign, spaces or separators, so a key such as
    /// "person:a@-1" never parses.
    /// </summary>
    private static bool TryIncarnation(ReadOnlySpan<char> digits, out long incarnation) =>
        long.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out incarnation);

    /// <summary>The service reader that answers for one of its mount's people, keyed to them.</summary>
    internal UmbracoReader ForGrantedPerson(string subjectId)
    {
        // A reader already keyed to one person may not be narrowed again, and a person's reader is
        // not a service reader at all.
        if (!IsService || _answersFor is not null)
        {
            throw new InvalidOperationException("Only the mount's service reader answers for a granted person.");
        }

        if (string.IsNullOrWhiteSpace(subjectId))
        {
            throw new ArgumentException("A granted person's reader needs the person's stable subject id.", nameof(subjectId));
        }

        // Grants are dropped because this reader answers only for the one subject, checked by id
        // in For and never against the store.
        return new UmbracoReader(Key, Gateways, personId: null, answersFor: subjectId, _mount, grants: null);
    }

    /// <summary>The reader's key.</summary>
    public string Key { get; }

    /// <summary>The account this reader reads as.</summary>
    public UmbracoGateways Gateways { get; }

    /// <summary>True for a service-account reader.</summary>
    public bool IsService => PersonId is null;

    /// <summary>The stable subject id, present only for a person's reader.</summary>
    public string? PersonId { get; }

    /// <summary>The reader that may bind for <paramref name="subject"/>, or null when the account refuses them; no subject binds this reader.</summary>
    public UmbracoReader? For(ContentSubject? subject)
    {
        // A null subject means no one is bound, so the reader itself answers; a non-null subject
        // goes through the acting test.
        return subject is null ? this : For(subject.Acting());
    }

    /// <summary>
    /// The reader that may bind for an acting subject, or null when the account refuses them. A
    /// reader that answers for one person binds only that person; otherwise the mount itself is
    /// always answered, and a person only while the mount's store grants them. Any other kind and
    /// a blank subject id fail.
    /// </summary>
    public UmbracoReader? For(ActingSubject? acting)
    {
        if (acting is null)
        {
            return null;
        }

        if (_answersFor is not null)
        {
            // A reader keyed to one person refuses the mount kind too, so it never stands in for
            // the service account.
            return acting.Kind == ActingSubjectKind.Person && StringComparer.Ordinal.Equals(acting.SubjectId, _answersFor)
                ? this
                : null;
        }

        if (acting.Kind == ActingSubjectKind.System)
        {
            return this;
        }

        if (acting.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(acting.SubjectId))
        {
            return null;
        }

        // The store is asked on every call, so a revoked grant refuses at once, with no grant kept
        // between calls.
        return IsGranted(acting.SubjectId) ? this : null;
    }

    /// <summary>
    /// Whether the mount's store currently grants the person. A reader without grants or a mount
    /// grants no one; a failing store grants no one, while a cancellation propagates.
    /// </summary>
    private bool IsGranted(string subjectId)
    {
        if (_grants is null || _mount is null)
        {
            return false;
        }

        // Blocks on the async grant check because For is synchronous.
        try
        {
            return _grants.IsGrantedAsync(_mount, _mount.StoreId, subjectId, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failing store refuses rather than grants; only cancellation escapes.
            return false;
        }
    }
}

/// <summary>Why a mount's reads may not be attributed to the acting subject.</summary>
internal sealed class UmbracoReadAttribution : IReadAttributionExtension
{
    /// <summary>The publish reason when people read under their own accounts.</summary>
    internal const string NoPersonReason =
        "This Umbraco site is read with each person's own Umbraco account, and no signed-in person is known for this read.";

    /// <summary>The publish reason when people read under the mount's account and no one is signed in.</summary>
    internal const string NoGrantedPersonReason =
        "This Umbraco site is read under each person's own grant, and no signed-in person is known for this read.";

    private readonly UmbracoMount _mount;

    public UmbracoReadAttribution(UmbracoMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <summary>Reads are always made for a person, under every Umbraco attribution.</summary>
    public bool ReadsAsPerson => true;

    /// <summary>Why the reader may not read on the subject's behalf, or null when it may.</summary>
    public string? ReadRefusalFor(ActingSubject? subject)
    {
        bool linked = _mount.Attribution == UmbracoAttribution.LinkedPerson;

        // Every kind but a named person is refused, and the reason depends only on the mount's
        // attribution mode.
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return linked ? NoPersonReason : NoGrantedPersonReason;
        }

        return linked
            ? _mount.PersonLinkRefusalFor(subject)
            : _mount.PersonGrantRefusalFor(subject);
    }
}
