namespace Ixrovik.Content;

/// <summary>
/// Named help-store locations of a tenant. The root and the two platform-owned
/// trees (shipped-templates, field-types) are constants of the content model,
/// not settings; everything configurable lives here. Callers handle a null
/// path — a place the tenant did not configure.
/// </summary>
public enum StorePlace { Root, Content, Templates, FieldTypes, PlaceholderSettings, Renderings, Languages, RenderingHosts, ValidationRules, ShippedSystemItems }

/// <summary>
/// Resolves named store places; PlaceOf returns null for a place the tenant did not configure.
/// </summary>
public interface IStorePlacesExtension : Ixrovik.Content.Contracts.IContentExtension
{
    string PlaceOf(StorePlace place);
}
