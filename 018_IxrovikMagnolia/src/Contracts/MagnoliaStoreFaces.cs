using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The full set of storage-backed Magnolia content-store services. <see cref="Faces"/> is the Ixrovik
/// integration kit's <see cref="StoreFaces"/> face set, built from these members so the host registers one
/// type with every content-store capability.
/// </summary>
/// <param name="Store">The unified store the other members are built from.</param>
/// <param name="Reads">The read face.</param>
/// <param name="Editable">The editable face.</param>
/// <param name="Access">The structural read face.</param>
/// <param name="Browse">The browse face.</param>
/// <param name="Types">The content type metadata face.</param>
/// <param name="Undo">The undo face.</param>
/// <param name="Media">The media face.</param>
/// <param name="Export">The export face.</param>
/// <param name="Composition">The composition/versioning face.</param>
/// <param name="Mutations">The mutation face.</param>
/// <param name="Publishing">The publishing face.</param>
/// <param name="Changes">The change feed.</param>
/// <param name="Extensions">
/// The host's extra services that live outside the content-store face set, carried unchanged into the
/// <see cref="StoreFaces"/> face set.
/// </param>
internal sealed record MagnoliaStoreFaces(
    ContentStore Store,
    MagnoliaStoreReads Reads,
    MagnoliaEditableContent Editable,
    MagnoliaContentAccess Access,
    MagnoliaContentBrowse Browse,
    MagnoliaContentTypes Types,
    MagnoliaUndo Undo,
    MagnoliaContentMedia Media,
    MagnoliaContentExport Export,
    MagnoliaComposition Composition,
    MagnoliaContentMutations Mutations,
    MagnoliaPublishing Publishing,
    ContentChangeFeed Changes,
    IReadOnlyList<object> Extensions)
{
    /// <summary>
    /// The integration kit's face set, so the host registers one type with every content-store capability.
    /// </summary>
    public StoreFaces Faces =>
        new(
            Store,
            Editable,
            Access,
            Extensions,
            Changes,
            Browse,
            Types,
            Undo,
            Composition,
            Mutations,
            Publishing,
            Media,
            Export);

    /// <summary>The members registered as services - <see cref="Faces"/>'s.</summary>
    public IReadOnlyList<object> Services => Faces.Services;

    /// <summary>
    /// The provider registration for this instance, delegated to <see cref="Faces"/>.
    /// </summary>
    public ContentStoreRegistration Registration() => Faces.Registration();
}
