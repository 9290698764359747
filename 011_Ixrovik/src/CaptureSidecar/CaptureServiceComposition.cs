using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.PersonPreview;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Registers the capture service and its worker API on a host.
    /// </summary>
    public static class CaptureServiceComposition
    {
        /// <summary>
        /// The service is one singleton built from the host's connection string, the registered
        /// <see cref="ICaptureSubjects"/> and, when the host composes person previews, preview
        /// credentials for private captures. Its sweep starts when it is first resolved.
        /// </summary>
        public static IServiceCollection AddCaptureService(this IServiceCollection services,
            CaptureServiceOptions options,
            Func<IServiceProvider, string> connectionString,
            Func<IServiceProvider, ILogger> logger)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            services.TryAddSingleton(sp =>
            {
                var previews = sp.GetService<PreviewTicketService>();
                var credentials = previews == null ? null : new PreviewCaptureCredentials(previews, logger(sp));
                var service = new CaptureService(options,
                    new SqlCaptureWorkerStore(connectionString(sp)),
                    sp.GetRequiredService<ICaptureSubjects>(),
                    credentials);
                service.Jobs.StartSweeping();
                return service;
            });
            services.TryAddSingleton(sp => new CaptureWorkerApi(sp.GetRequiredService<CaptureService>()));
            return services;
        }
    }
}
