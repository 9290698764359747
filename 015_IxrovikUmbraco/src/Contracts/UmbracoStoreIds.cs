namespace Ixrovik.Umbraco.Contracts;

using Ixrovik.Integrations.Kit;

/// <summary>
/// The identity discipline, in one place: Umbraco GUIDs are the
/// native keys, spelled in their hyphenated form; the two tree
/// roots are well-known GUIDs.
/// </summary>
internal static class UmbracoStoreIds
{
	/// <summary>The content tree root's well-known GUID.</summary>
	public static readonly Guid ContentRoot = new("0b0a0000-0000-4000-8000-00000000c0de");

	/// <summary>The media tree root's well-known GUID.</summary>
	public static readonly Guid MediaRoot = new("0b0a0000-0000-4000-8000-00000000d1a0");

	/// <summary>The well-known type key under which the content root's properties describe the site as a whole.</summary>
	public const string ContentRootTypeKey = "umbraco:content-root";

	/// <summary>The well-known type key under which the media root's properties describe the media tree as a whole.</summary>
	public const string MediaRootTypeKey = "umbraco:media-root";

	/// <summary>The well-known type key under which the store's component property types project as types.</summary>
	public const string ComponentTypeTypeKey = "umbraco:component-type";

	/// <summary>The backend identifier a store's contributions address.</summary>
	public static string BackendIdFor(string storeId) =>
		ContentBackendIds.Contract("umbraco", storeId);

	/// <summary>The key string for a native Umbraco key.</summary>
	public static string NativeIdOf(Guid key) => key.ToString("D");

	/// <summary>Whether an id is one of the two tree-root conventions.</summary>
	public static bool IsRoot(Guid id) => id == ContentRoot || id == MediaRoot;
}
