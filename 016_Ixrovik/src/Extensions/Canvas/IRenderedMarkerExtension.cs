/*
 * Maps a vocabulary, entity kind and entity key to an item id, or to null.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

public interface IRenderedMarkerExtension : IContentExtension
{
    IReadOnlyCollection<string> Vocabularies { get; }

    Guid? ItemOf(string vocabulary, string entityKind, string entityKey);
}
