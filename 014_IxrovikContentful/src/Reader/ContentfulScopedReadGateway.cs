/*
 * Declares read result statuses and the transport seam behind scoped reads. Under one call
 * context, the transport builds a resource address from a collection, id and query parameters,
 * builds a follow-up address from a next value, and reads from an address.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Reader;

internal enum ContentfulReadStatus
{
    Found,
    NotFound,
    Forbidden,
    TooLarge,
}

/// <summary>Transport operations used by the in-process read gateway and by tests in this assembly.</summary>
internal interface IContentfulScopedReadTransport
{
    System.Uri Address(CmaReadCallContext context, string collection, string id, IReadOnlyList<KeyValuePair<string, string>> parameters);
    System.Uri Continuation(CmaReadCallContext context, string next);
    Task<ContentfulReadAnswer> ReadAsync(CmaReadCallContext context, System.Uri address, CancellationToken cancellationToken = default);
}
