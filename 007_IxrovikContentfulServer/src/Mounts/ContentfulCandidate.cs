using System.Net.Http.Headers;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// Builds a candidate provider around prospective options that are not yet named.
/// </summary>
internal delegate ContentfulItemProvider ContentfulCandidateFactory(ContentfulOptions options);
