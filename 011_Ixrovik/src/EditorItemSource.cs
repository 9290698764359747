using System.Text.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;
using Ixrovik.Hosting;
using Ixrovik.Operations;

namespace Ixrovik;

/// <summary>
/// The editor's item models built from the registered item facts source.
/// </summary>
public static class EditorItemSource
{
    /// <summary>
    /// The process-wide <see cref="IEditorItemModelBuilder"/>: the facts source describes the item,
    /// field or state, and the source-backed builder turns that description into the editor's model.
    /// </summary>
    public sealed class SourceBackedEditorItemModelBuilderAdapter : IEditorItemModelBuilder
    {
        private readonly IEditorItemFactsSource _facts;
        private readonly SourceBackedEditorItemModelBuilder _builder;
        private readonly IEditorReferenceResolver _references;
        private readonly IContentAccess _access;

        public SourceBackedEditorItemModelBuilderAdapter(
            IEditorItemFactsSource facts,
            SourceBackedEditorItemModelBuilder builder,
            IEditorReferenceResolver references = null,
            IContentAccess access = null)
        {
            _facts = facts ?? throw new ArgumentNullException(nameof(facts));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _references = references;
            _access = access;
        }

        public EditorItemModel Build(ContentItemDescriptor item, Ixrovik.Sites.SiteDescriptor site, ItemSerializationContext serializationContext, bool includeFields, bool bypassItemSecurity = false)
        {
            ArgumentNullException.ThrowIfNull(item);
            var request = new EditorItemSourceRequest(item.StoreId, item.Id, item.LanguageName, item.Version)
            {
                IncludeFields = includeFields,
                ResolveWithSystemAccess = bypassItemSecurity,
            };
            var source = _facts.Describe(item.ToContentItemReference(), request);
            // An item the facts source does not describe has no model.
            return source == null ? null : _builder.Build(source, Context(item.StoreId, item.LanguageName, item.Path), true);
        }

        public EditorItemModel Build(ContentItemReference item, ContentItemDescriptor owner, EditorItemSourceRequest request, IReadOnlyList<EditorFieldReference> fields, bool includeImages)
        {
            var source = _facts.Describe(item, request);
            if (source == null)
            {
                return null;
            }

            if (fields != null)
            {
                // When the same field id appears more than once in the list, the last reference
                // wins. Source fields with no replacement keep their own reference.
                var replacements = new Dictionary<Guid, EditorFieldReference>();
                foreach (var reference in fields)
                {
                    replacements[reference.Id] = reference;
                }

                foreach (var sourceField in source.Fields ?? [])
                {
                    if (replacements.TryGetValue(sourceField.Id, out var replacement))
                    {
                        sourceField.Reference = replacement;
                    }
                }
            }

            // The build context uses the owner's store, language and path, not those of the
            // described item.
            return _builder.Build(source, Context(owner.StoreId, owner.LanguageName, owner.Path), includeImages);
        }

        public EditorItemStateModel BuildState(ContentItemReference item) => _facts.DescribeState(item);

        public EditorFieldModel BuildField(EditorFieldReference field, ContentItemDescriptor owner, string value)
        {
            ArgumentNullException.ThrowIfNull(field);
            return _builder.BuildField(_facts.DescribeField(field), value, Context(owner.StoreId, owner.LanguageName, owner.Path));
        }

        public Type GetSerializerType(string fieldType) => _builder.GetSerializerType(fieldType);

        public void WriteFieldValue(EditorFieldReference field, ContentItemDescriptor owner, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
        {
            ArgumentNullException.ThrowIfNull(field);
            ArgumentNullException.ThrowIfNull(owner);
            _builder.WriteFieldValue(_facts.DescribeFieldValueFacts(field), value, Context(owner.StoreId, owner.LanguageName, owner.Path), writer);
        }

        private EditorBuildContext Context(string storeId, string locale, string itemPath) =>
            new(storeId, locale, RequestOrigin.Current, _references, _access)
            {
                ItemPath = itemPath,
            };
    }
}
