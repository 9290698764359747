/*
 * Serves the per-person preview surface for a Contentful mount that requires linked-user
 * attribution. For builds one from a provider that reads as a person and has a CMA gateway, and
 * returns null otherwise. The constructor rejects service-attributed options outright. Refusal
 * decisions go to the supplied function, and ContentfulPreviewShape.Error shapes every refusal
 * answer.
 */
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// Contentful's served, opt-in per-person read authority (CPA): served only by a
/// linked-user mount, reading with the Person's own credential. Internal: I1/I11.
/// </summary>
internal sealed partial class ContentfulPersonPreview : IPersonPreviewExtension, IContentExtension
{
    internal const string CpaSurface = "contentful.cpa";
    internal const string ParameterUnsupported = "preview-parameter-unsupported";
    internal const string ParameterInvalid = "preview-parameter-invalid";
    internal const string CollectionUnbounded = "preview-collection-unbounded";

    private readonly ICmaGateway _gateway;
    private readonly Func<ActingSubject, string> _refusalFor;
    private readonly string _spaceId;
    private readonly string _environment;
    private readonly ContentfulPersonItems? _items;

    public IReadOnlyList<string> Surfaces { get; } = [CpaSurface];

    /// <summary>
    /// Two accepted credential forms: a bearer Authorization slot, or a header named access_token.
    /// </summary>
    public IReadOnlyList<PersonPreviewCredentialSlot> CredentialSlots { get; } =
    [
        PersonPreviewCredentialSlot.BearerAuthorization(),
        new(PersonPreviewCredentialKind.Header, "access_token"),
    ];

    internal ContentfulPersonPreview(
        ContentfulOptions options,
        ICmaGateway gateway,
        Func<ActingSubject, string> refusalFor,
        ContentfulPersonItems? items = null)
    {
        _items = items;
        ArgumentNullException.ThrowIfNull(options);
        // The constructor enforces this itself, so any construction path, not only For, fails with
        // InvalidOperationException for a service-attributed mount.
        if (!options.RequiresLinkedUserAttribution)
        {
            throw new InvalidOperationException(
                "The per-person preview is served only by a linked-user Contentful mount; this mount is service-attributed.");
        }

        // gateway and refusalFor are required; items alone may stay null.
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _refusalFor = refusalFor ?? throw new ArgumentNullException(nameof(refusalFor));
        _spaceId = options.SpaceId;
        _environment = options.Environment;
    }

    // A provider that does not read as a person, or has no gateway — no credential source
    // wired — serves no per-person preview.
    internal static ContentfulPersonPreview? For(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // The property pattern both null-checks CmaGateway and binds it, so a provider with no
        // gateway, or one not reading as a person, yields null.
        return provider.ReadsAsPerson && provider.CmaGateway is { } gateway
            ? new(provider.Options, gateway, provider.LinkedReadRefusalFor, provider.PersonItems)
            : null;
    }

    /// <summary>
    /// Passes the subject straight to the provider's refusal function; this class adds no rule of
    /// its own.
    /// </summary>
    public string? PreviewRefusalFor(ActingSubject subject) => _refusalFor(subject);

    public PersonPreviewAnswer ShapeRefusal(int status, PersonPreviewRefusal refusal)
        => ContentfulPreviewShape.Error(status, refusal);

    /// <summary>
    /// Wraps a code and message into a refusal and shapes it the same way ShapeRefusal does, so
    /// both paths produce the same error body.
    /// </summary>
    private static PersonPreviewAnswer Refuse(int status, string code, string words)
        => ContentfulPreviewShape.Error(status, new PersonPreviewRefusal(code, words));
}
