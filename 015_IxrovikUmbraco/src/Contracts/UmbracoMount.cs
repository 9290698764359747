using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Umbraco.Changes;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Preview;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>One mounted CMS, assembled: its store, its gateways, and the state it keeps between calls.</summary>
public sealed class UmbracoMount
{
    public UmbracoMount(UmbracoStoreSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(setup.Service);
        ArgumentNullException.ThrowIfNull(setup.Languages);
        // Reads below takes the single default language, so zero or several defaults are refused
        // here.
        if (setup.Languages.Count(l => l.IsDefault) != 1)
        {
            throw new ArgumentException("An Umbraco installation declares exactly one default language.", nameof(setup));
        }

        Attribution = setup.Attribution;
        SiteName = setup.SiteName;
        BaseUri = setup.BaseUri;
        // Without a public address, the CMS is reached at the same address as the base.
        PublicBaseUri = setup.PublicBaseUri ?? setup.BaseUri;
        Languages = setup.Languages;
        Time = setup.Time ?? TimeProvider.System;
        SharedChangesPublishWithAnyLanguage = setup.Content?.AllowEditInvariantFromNonDefault;
        Store = UmbracoContractRegistration.StoreOf(setup);
        Types = new(setup.Service);
        Writers = new(Time);
        Journal = new(setup.WriteJournal, Store.Id, setup.JournalLogger);
        Reads = new(Store.Id, Types, setup.PackagePresent, [.. Languages.Select(l => l.IsoCode)],
                    Languages.Single(l => l.IsDefault).IsoCode, Time, Writers, Journal);
        Lanes = new();
        Changes = new(UmbracoStoreIds.BackendIdFor(Store.Id));
        Service = setup.Service;
        Media = new(Time);
        DefaultMediaFolder = setup.DefaultMediaFolder;
        Installation = setup.Installation;
        PersonLinks = setup.PersonLinks;
        Preview = setup.Preview;
        PersonGateways = setup.PersonGateways;
        LinkedAccounts = setup.LinkedAccounts;
        Mount = setup.Mount;
        // Reading grants are passed on only when attribution is by token.
        ServiceReader = UmbracoReader.Service(setup.Service, Mount,
                                              setup.Attribution == UmbracoAttribution.ServiceCredential ? setup.Grants : null);
    }

    /// <summary>This mount's own store, built through <see cref="UmbracoContractRegistration.StoreOf"/>.</summary>
    public Ixrovik.Content.ContentStore Store { get; }

    /// <summary>The mount this install was attached to.</summary>
    public MountIdentity Mount { get; }

    /// <summary>The id of this mount's store.</summary>
    public string StoreId => Store.Id;

    public UmbracoAttribution Attribution { get; }
    internal string SiteName { get; }
    internal Uri BaseUri { get; }

    /// <summary>
    ///     The address other hosts and the browser reach this CMS at — equal to <see cref="BaseUri"/> unless the setup
    ///     says otherwise.
    /// </summary>
    internal Uri PublicBaseUri { get; }

    internal IReadOnlyList<UmbracoLanguage> Languages { get; }
    internal TimeProvider Time { get; }
    internal bool? SharedChangesPublishWithAnyLanguage { get; }
    internal UmbracoTypeCatalog Types { get; }
    internal UmbracoStoreReads Reads { get; }
    internal UmbracoWriterRights Writers { get; }
    internal ItemWriteLanes<Guid> Lanes { get; }
    internal ContentChangeFeed Changes { get; }
    internal UmbracoReader ServiceReader { get; }
    internal UmbracoGateways Service { get; }
    internal UmbracoMediaState Media { get; }
    internal UmbracoInstallation? Installation { get; }

    /// <summary>Where a new file is put when no folder is given, if the setup names one.</summary>
    internal Guid? DefaultMediaFolder { get; }

    /// <summary>Where this mount resolves person links — null when none were given.</summary>
    internal IUmbracoPersonLinks? PersonLinks { get; }

    /// <summary>This mount's own preview host.</summary>
    internal IUmbracoPreviewHost Preview { get; }
    internal UmbracoChangeJournal Journal { get; }

    internal IUmbracoPersonGateways? PersonGateways { get; }

    /// <summary>Where this mount's linked account tokens come from — null when none were given.</summary>
    internal ILinkedCmsTokenSource? LinkedAccounts { get; }

    /// <summary>The key person links are scoped to — <c>null</c> while no installation is known.</summary>
    internal string? LinkScope
    {
        get
        {
            Guid? id = Installation?.Identity;
            // An empty installation id counts as unknown, so person links stay unscoped and
            // refused.
            return id is null || id == Guid.Empty ? null : UmbracoLinkScope.Of(id.Value);
        }
    }

    /// <summary>The scheme and authority of <see cref="BaseUri"/>.</summary>
    internal string Origin => BaseUri.GetLeftPart(UriPartial.Authority);

    /// <summary>One person's access through this mount ended: their remembered key reader, and their writer account.</summary>
    public void ForgetPerson(string subjectId)
    {
        // A blank subject matches no person key, so nothing is forgotten.
        if (string.IsNullOrWhiteSpace(subjectId)) { return; }
        Reads.ForgetReaders(readerKey => UmbracoReader.IsPersonKeyOf(readerKey, subjectId));
        Writers.Forget(readerKey => UmbracoReader.IsPersonKeyOf(readerKey, subjectId));
    }

    public IDisposable FollowStoreInvalidations(Action<string?>? alsoForget = null)
        => StoreInvalidationFollower.Follow(Changes, StoreId, _ =>
        {
            // Any store invalidation drops every cached reader, writer account and type, not only
            // those of the changed item.
            Reads.ForgetReaders(_ => true);
            Writers.Forget(_ => true);
            Types.Forget();
            // The caller gets the current link scope, which is null while no installation is
            // known.
            alsoForget?.Invoke(LinkScope);
        });

    /// <summary>Remembers the Umbraco account one person writes as, under that link incarnation.</summary>
    public void KeepPersonAccount(string subjectId, long linkIncarnation, UmbracoCurrentUser user)
        => Writers.Keep(UmbracoReader.PersonKey(subjectId, linkIncarnation), user);

    /// <summary>The live link for one person, or <see cref="UmbracoPersonLink.Unavailable"/> when none can be resolved at all.</summary>
    internal UmbracoPersonLink PersonLinkOf(Ixrovik.Content.ActingSubject person)
    {
        if (PersonLinks is not { } links || LinkScope is not { } scope) { return UmbracoPersonLink.Unavailable; }
        // A failing link lookup reads as unavailable instead of failing the caller.
        try { return links.LinkOf(scope, person); }
        catch (Exception) { return UmbracoPersonLink.Unavailable; }
    }

    /// <summary>Why this cloud account has no grant here, or <c>null</c> when it has one.</summary>
    internal string? PersonGrantRefusalFor(Ixrovik.Content.ActingSubject person)
        => ServiceReader.For(person) is null
            ? $"{person.UserName ?? person.SubjectId ?? "This person"} holds no grant to read the Umbraco site {SiteName} through this "
              + $"mount — an administrator grants it under Settings → CMS Integrations{UmbracoPersonLinkRefusals.MountMarker(Mount.Key!.Value)}."
            : null;

    /// <summary>Why this cloud account cannot be linked to a CMS identity through this mount, or <c>null</c> when it can.</summary>
    internal string? PersonLinkRefusalFor(Ixrovik.Content.ActingSubject person) => PersonLinkRefusalFor(person, PersonLinkOf(person));

    internal string? PersonLinkRefusalFor(Ixrovik.Content.ActingSubject person, UmbracoPersonLink link)
        => LinkScope is null
            ? UmbracoPersonLinkRefusals.NoInstallation(Origin, Mount.Key!.Value)
            : UmbracoPersonLinkRefusals.For(link, person, Origin, Mount.Key!.Value);
}
