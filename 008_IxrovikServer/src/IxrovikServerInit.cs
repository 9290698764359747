/*
 * At host startup, runs Ixrovik's Init only if an earlier registration step set a static flag. It
 * first checks that KernelAvailability agrees with whether an IContentEventSourceAttacher is
 * registered. It then wires content change sources, and attaches content events scoped by their
 * authoritative check when an attacher exists. Finally it builds Init, with a reduced argument set
 * when no SQL connection string is configured, and runs it. Failures are logged and swallowed so
 * startup continues, and StopAsync releases the wired sources in reverse order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Hosting;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Routing;

namespace Ixrovik.Server
{
    /// <summary>
    /// Hosted service that runs Ixrovik's <see cref="Init"/> logic at startup,
    /// registering Ixrovik routes into RouteTable.Routes.
    /// </summary>
    internal sealed class IxrovikServerInit : IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly IConfiguration _configuration;
        private readonly ILogger<IxrovikServerInit> _logger;
        /// <summary>
        /// Set only once StartAsync gets past the related wiring step; null means StopAsync has
        /// nothing to dispose.
        /// </summary>
        private ContentEventSourceAttachment? _contentEvents;
        private ContentChangeSourceWiring? _contentChangeSources;

        public IxrovikServerInit(
            IServiceProvider services,
            IConfiguration configuration,
            ILogger<IxrovikServerInit> logger)
        {
            _services = services;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// True when Ixrovik service registration completed successfully.
        /// When false, Init is skipped.
        /// </summary>
        public static bool IxrovikServicesRegistered { get; set; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The flag is static so registration code can set it before this service is
            // constructed; it defaults to false, so Init is skipped unless something sets it.
            if (!IxrovikServicesRegistered)
            {
                _logger.LogWarning(
                    "[Ixrovik.Server] Skipping Ixrovik Init — service registration failed earlier.");
                return Task.CompletedTask;
            }

            try
            {
                var events = _services.GetService<IContentEventSourceAttacher>();

                // The kernel counts as composed exactly when the attacher is registered. A
                // mismatch with KernelAvailability throws, and the catch below logs it before
                // anything is wired.
                bool kernelComposed = events != null;
                if (KernelAvailability.IsComposed != kernelComposed)
                {
                    throw new InvalidOperationException(
                        "KernelAvailability was not installed from the content event attacher fact before Ixrovik's Init.");
                }

                _logger.LogInformation(
                    "[Ixrovik.Server] Kernel availability: {Kernel}; kernel-bound features {Behaviour}.",
                    kernelComposed ? "composed" : "not composed",
                    kernelComposed
                        ? "are served by the kernel"
                        : "answer KernelNotComposedException (this feature needs an integration this host does not run)");

                // Change sources are attached before content events because events.Attach takes
                // IsAuthoritative from this wiring.
                _contentChangeSources = ActivatorUtilities.CreateInstance<ContentChangeSourceWiring>(_services);
                _contentChangeSources.Attach();

                var bridgedDatabases = new List<string>();
                if (events != null)
                {
                    _contentEvents = events.Attach(_contentChangeSources.IsAuthoritative);
                    // The attachment's databases are gathered only for the log line below; without
                    // an attacher the list stays empty and logs as "none".
                    bridgedDatabases.AddRange(_contentEvents.Databases);
                }

                _logger.LogInformation(
                    "[Ixrovik.Server] Content events: authoritative={Authoritative}; bridged={Bridged}",
                    _contentChangeSources.AuthoritativeDatabases.Count == 0 ? "none" : string.Join(",", _contentChangeSources.AuthoritativeDatabases),
                    bridgedDatabases.Count == 0 ? "none" : string.Join(",", bridgedDatabases));

                // The "ixrovik" connection string wins; "master" is only consulted when
                // "ixrovik" is absent, not when it is blank.
                Init initStep;
                // Without a SQL connection string, skip the SQL-backed services Init would resolve.
                if (string.IsNullOrWhiteSpace(
                        _configuration.GetConnectionString("ixrovik")
                        ?? _configuration.GetConnectionString("master")))
                {
                    _logger.LogWarning(
                        "[Ixrovik.Server] No Ixrovik SQL connection string configured; registering Ixrovik routes without SQL background services.");
                    // The SQL-backed dependencies are passed as null. A missing spell-check
                    // catalog also becomes null, but ITraceLog is required: GetRequiredService
                    // throws if it is absent, and the catch logs that.
                    initStep = new Init(null!, null!, null!, _services.GetService<Ixrovik.SpellCheck.SpellCheckDictionaryCatalog>(), null!, _services.GetRequiredService<ITraceLog>());
                }
                else
                {
                    // ActivatorUtilities fills Init's constructor arguments from the container.
                    initStep = ActivatorUtilities.CreateInstance<Init>(_services);
                }

                // Run Init directly, without pipeline arguments.
                initStep.Process(null!);

                _logger.LogInformation(
                    "[Ixrovik.Server] Ixrovik initialized; {RouteCount} routes registered.",
                    RouteTable.Routes.Count);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the host keeps starting even
                // without routes. Fields set before the failure remain and are disposed in
                // StopAsync.
                _logger.LogError(ex,
                    "[Ixrovik.Server] Ixrovik Init failed — MVC routes may be missing.");
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The event attachment is disposed before the change-source wiring it was built from.
            // Clearing each field makes a repeated stop call skip the disposal.
            _contentEvents?.Dispose();
            _contentEvents = null;
            _contentChangeSources?.Dispose();
            _contentChangeSources = null;
            return Task.CompletedTask;
        }
    }
}
