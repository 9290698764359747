using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.CaptureSidecar;

namespace Ixrovik.Server.Capture;

/// <summary>
/// Đăng ký dịch vụ capture trên host: tra tài khoản qua <see cref="RuntimeCaptureSubjects" />
/// và dịch vụ <see cref="CaptureService" /> với chuỗi kết nối của host.
/// </summary>
internal static class CaptureComposition
{
    public static IServiceCollection AddIxrovikCapture(
        this IServiceCollection services,
        IConfiguration configuration,
        string connectionString)
    {
        // One singleton serves both interfaces, so subject lookup and principal building share a
        // single instance.
        services.TryAddSingleton<RuntimeCaptureSubjects>();
        services.TryAddSingleton<CaptureSidecar.ICaptureSubjects>(sp => sp.GetRequiredService<RuntimeCaptureSubjects>());
        services.TryAddSingleton<ICapturePrincipals>(sp => sp.GetRequiredService<RuntimeCaptureSubjects>());

        // Capture options come from the "ixrovik.capture" connection string, while the service is
        // handed the host's own connection string.
        var options = CaptureServiceOptions.FromConnectionString(
            configuration.GetConnectionString("ixrovik.capture"));
        services.AddCaptureService(options,
            sp => connectionString,
            sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Capture"));
        return services;
    }
}
