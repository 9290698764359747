/*
 * Enumerates live preview request kinds, pairing collection kinds with single-resource kinds for
 * content types, entries and assets.
 */
using System.Net.Http;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Preview;

internal enum ContentfulPreviewKind
{
    Space,
    Locales,
    ContentTypes,
    ContentType,
    Entries,
    Entry,
    Assets,
    Asset,
}
