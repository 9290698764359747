namespace Ixrovik.Umbraco.Contracts;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;

/// <summary>
/// One store's complete surface: the handle first — every
/// participant that needs "which store?" takes <see cref="Store"/>
/// and nothing else — then each contract, with
/// the untyped extensions an integration can commit to in its
/// registration.
/// </summary>
/// <remarks>
/// The composition root constructs named optional
/// components — write, publishing, media — and this type composes
/// whatever was constructed. <see cref="Faces"/> is the faces it
/// composed, and every participant takes that type whole.
/// </remarks>
internal sealed record UmbracoStoreFaces(
	ContentStore Store,
	UmbracoStoreReads Reads,
	UmbracoEditableContent Editable,
	UmbracoContentAccess Access,
	UmbracoContentBrowse Browse,
	UmbracoContentTypes Types,
	IReadOnlyList<object> Extensions,
	UmbracoUndo Undo,
	ContentChangeFeed Changes,
	UmbracoContentComposition Composition,
	// The optional components follow the required faces: a store
	// without an Umbraco spelling for a face leaves that argument
	// null and the faces it composes without that contract — never
	// a refusal for something the platform lacks.
	UmbracoMutations? Mutations = null,
	UmbracoPublishing? Publishing = null,
	UmbracoContentMedia? Media = null)
{
	/// <summary>The composed per-store faces every dispatcher member hands the kit along.</summary>
	public StoreFaces Faces => new(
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
		Media);

	/// <summary>The kit services this store vouches for, on the composed faces.</summary>
	public IReadOnlyList<object> Services => Faces.Services;

	/// <summary>The registration this store contributes to a cluster.</summary>
	public ContentStoreRegistration Registration() => Faces.Registration();
}
