/*
 * Declares the two Google credential kinds, metadata server or service-account key, and an async,
 * cancellable provider of access tokens for a credential and a list of scopes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Analytics.Google;

public enum GoogleCredentialKind { MetadataServer, ServiceAccountKey }

public interface IGoogleAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(
        GoogleCredentialReference credential,
        IReadOnlyList<string> scopes,
        CancellationToken cancellationToken);
}
