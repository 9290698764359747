using Ixrovik.ComponentProviders;

namespace Ixrovik.Content.Editor
{
    /// <summary>
    /// Answers editor-visible item/field policy questions without exposing the
    /// underlying Sitecore item or manager to transports or editor services.
    /// </summary>
    public interface IEditorItemPolicy
    {
        /// <summary>
        /// Policy answers go by item reference, so callers need no access to the underlying item.
        /// </summary>
        bool HasLayout(ContentItemReference item);

        EditorItemSecurityModel GetSecurity(ContentItemReference item);

        EditorItemStateModel GetState(ContentItemReference item);

        /// <summary>
        /// Write permission is checked per field id.
        /// </summary>
        bool CanWriteField(ContentItemReference item, Guid fieldId);
    }
}
