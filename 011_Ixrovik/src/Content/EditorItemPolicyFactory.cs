/*
 * Delegate that builds an editor item policy from a components provider factory.
 */
namespace Ixrovik.Content;

public delegate Ixrovik.Content.Editor.IEditorItemPolicy EditorItemPolicyFactory(Ixrovik.ComponentProviders.ComponentsProviderFactory components);
