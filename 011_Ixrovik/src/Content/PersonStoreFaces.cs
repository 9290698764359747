using Ixrovik.ComponentProviders;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;

namespace Ixrovik.Content;

/// <summary>
/// One store's read faces for the person surface — <see cref="Browse"/>, <see cref="Types"/>,
/// <see cref="Media"/> — plus its optional validation, write backend, projection, component and
/// access contracts.
/// </summary>
public sealed class PersonStoreFaces
{
	/// <summary>
	/// Browse, types and media are required; the other five contracts default to null, and callers
	/// test them before use.
	/// </summary>
	public PersonStoreFaces(IContentBrowse browse, IContentTypes types, IContentMedia media, IContentValidation? validation = null, ContentBackend? writes = null,
		ContentStoreRegistration? projection = null, IReferenceComponentProviderFactory? components = null, IContentAccess? access = null)
	{
		// The arguments are stored as given with no null checks, so a null browse, types or media
		// surfaces only where it is used.
		Browse = browse;
		Types = types;
		Media = media;
		Validation = validation;
		Writes = writes;
		Projection = projection;
		Components = components;
		Access = access;
	}

	/// <summary>The store's content access; null when not supplied.</summary>
	public IContentAccess? Access { get; }

	/// <summary>The store's registration; null when not supplied.</summary>
	public ContentStoreRegistration? Projection { get; }

	/// <summary>The store's reference component provider factory; null when not supplied.</summary>
	public IReferenceComponentProviderFactory? Components { get; }

	/// <summary>The content write backend of the store; null when not supplied.</summary>
	public ContentBackend? Writes { get; }

	/// <summary>Content browse reads on the owning store.</summary>
	public IContentBrowse Browse { get; }

	/// <summary>Content type reads on the owning store.</summary>
	public IContentTypes Types { get; }

	/// <summary>Media reads on the owning store.</summary>
	public IContentMedia Media { get; }

	/// <summary>Item validation on the owning store; null when not supplied.</summary>
	public IContentValidation? Validation { get; }
}
