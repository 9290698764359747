namespace Ixrovik.Content;

/// <summary>
/// Locates a template's Standard Values item descriptor from within the native
/// provider package (the editor's native reader, which takes no dependency on
/// the file-provider package that owns Standard Values materialization).
/// </summary>
public delegate ContentItemDescriptor NativeStandardValuesDescriptorFinder(
    ContentItemDescriptor definition);

/// <summary>Composes a native push-publish editor from already-resolved seams.</summary>
public delegate IPublishEditor PublishEditorFactory(Ixrovik.Users.IActingSubjectAccessor actors, Ixrovik.Changes.IContentEventBus events);
