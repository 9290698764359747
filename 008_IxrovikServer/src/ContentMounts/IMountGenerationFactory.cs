using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.Content;
using Ixrovik.Server.Web;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Builds and publishes one installed generation of a READER-CONFIGURED mount's model-bound
/// source surface (ADR-0037 DD-12 P9 — retiring the configured session surface). Every
/// reader/operator-configured mount's model-bound surface (generic owner collection, startup
/// initialization, revision detection, resync coordination, operator endpoints under the
/// Items-adapter shape) hangs off this one seam instead of a per-mount generation class + its own
/// registration + its own endpoint builder; the Sitecore-shaped bound content data adapter
/// (Sitecore items + structural views) is the first implementor (the CMS's sole Sitecore
/// coupling — the module boundary is the Ixrovik domain contracts at the edge;
/// ADR-0028/0029/0030 `not cmp`).
/// </summary>
public interface IMountGenerationFactory<TGeneration, in TSettings>
    where TGeneration : class, IDisposable
    where TSettings : class
{
        /// <summary>
        /// Texts used for this mount's lifecycle messages.
        /// </summary>
        MountLifecycleTexts Texts { get; }

        Task<TGeneration> BuildAsync(TSettings settings, CancellationToken cancellationToken);

        /// <summary>
        /// The leases are nullable, so publishing must also handle a generation that has no lease
        /// set.
        /// </summary>
        MountGenerationPublication Publish(TGeneration generation, MountGenerationLeases? leases);

        bool CanWrite(TGeneration generation);

        ContentIntegrationDescriptor Describe(TGeneration generation, MountHealth health, string cacheScope);

        string DescribeFailure(Exception exception);

        /// <summary>
        /// By default a resync does nothing, so a factory that has no per-generation cache to
        /// invalidate needs no override.
        /// </summary>
        Task ResyncAsync(TGeneration generation, StoreInvalidation invalidation, CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Null by default, meaning the settings declare no separate source identity.
        /// </summary>
        string? SourceIdentityOf(TSettings settings) => null;
    }
