using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.PersonPreview;
using Ixrovik.Reviews;
using Ixrovik.Server.Security;
using Ixrovik.Services;

namespace Ixrovik.Server.Preview;

/// <summary>
/// The runtime users store doubles as the person-activation port: a standing subject is
/// only current while its security stamp still validates.
/// </summary>
internal sealed class RuntimePreviewSubjectValidator : IPreviewSubjectValidator
{
    /// <summary>
    /// A standing subject counts as current only while its security stamp still validates against
    /// the runtime users store.
    /// </summary>
    private RuntimeUserStore _users;

    public RuntimePreviewSubjectValidator(RuntimeUserStore users)
    {
        _users = users;
    }

    public Task<bool> IsCurrentAsync(
        Guid subjectId,
        Guid securityStamp,
        CancellationToken cancellationToken) =>
        _users.ValidateTicketAsync(subjectId, securityStamp, cancellationToken);
}

internal static class PreviewComposition
{
    /// <summary>
    /// Binds the preview stores to the configured connection string, composes the
    /// person-activation port over the runtime users store, and registers the two preview
    /// edit-frame sources: Reviews guests through <see cref="IPreviewReviewGuests"/> and
    /// edit sessions through <see cref="IPreviewEditSessions"/>.
    /// </summary>
    public static IServiceCollection AddIxrovikPreview(
        this IServiceCollection services,
        IConfiguration configuration,
        string connectionString)
    {
        // A missing Ixrovik:Preview section falls back to default options instead of failing
        // startup.
        var options = configuration.GetSection("Ixrovik:Preview").Get<PreviewOptions>()
                      ?? new PreviewOptions();
        services.AddPreviewAuthority(
            options,
            _ => connectionString,
            sp => sp.GetRequiredService<ILogger<PreviewTicketService>>());

        // Added unconditionally, so this validator replaces any earlier registration for
        // resolution; the TryAdd calls below keep registrations that already exist.
        services.AddSingleton<IPreviewSubjectValidator>(sp =>
            new RuntimePreviewSubjectValidator(sp.GetRequiredService<RuntimeUserStore>()));

        // Preview edit-frame source #2: the edit-session registry.
        services.TryAddSingleton<IPreviewEditSessions>(sp =>
            new EditSessionsPreviewSessions(sp));

        // Preview edit-frame source #1: review guests. Registered only when both the
        // review store and the item collection store are registered.
        services.TryAddSingleton<IPreviewReviewGuests>(sp =>
        {
            // The catalog is only resolved once a review store exists; if either is absent the
            // factory yields null, leaving review guests unavailable.
            var reviews = sp.GetService<ReviewStore>();
            var catalog = reviews is null ? null : sp.GetService<ItemCollectionStore>();
            return reviews is null || catalog is null
                ? null
                : ReviewPreviewGuests.Over(reviews, catalog);
        });

        return services;
    }
}

/// <summary>
/// Logging out revokes the caller's preview tickets immediately.
/// </summary>
internal static class PreviewLogoutHook
{
    public static async Task RevokeAsync(HttpContext context)
    {
        var tickets = context.RequestServices.GetService<PreviewTicketService>();
        // Logout proceeds silently when the ticket service is not registered or the user has no
        // parseable subject id claim.
        if (tickets is null
            || !Guid.TryParse(
                context.User.FindFirst("ixrovik:subject_id")?.Value,
                out var subjectId))
        {
            return;
        }

        try
        {
            // Cancellation from an aborted request propagates; any other failure is logged so a
            // revocation error never blocks the logout itself.
            await tickets.RevokePersonAsync(subjectId, "logout", context.RequestAborted)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(PreviewLogoutHook).FullName!)
                .LogError(
                    exception,
                    "[Preview] Logout could not revoke the preview codes and tickets of subject {SubjectId}.",
                    subjectId);
        }
    }
}
