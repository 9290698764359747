using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Extensions.Preview;
using Ixrovik.PersonPreview;
using Ixrovik.Reviews;

namespace Ixrovik.Server.Preview;

/// <summary>
/// Reviewer guest reading: the host middleware that binds a preview person's
/// review to this request and holds the reading scope around the pipeline.
/// </summary>
internal static class ReviewGuestReadingScopes
{
    /// <summary>
    /// Installs the binding middleware. Requests without a preview person
    /// pass straight through.
    /// </summary>
    public static WebApplication UseReviewGuestReading(this WebApplication app)
    {
        // The scope wraps the rest of the pipeline and is disposed when it completes.
        app.Use(async (context, next) =>
        {
            // Binding runs before the scope is entered, so the resolution itself reads outside any
            // guest scope.
            Statement? statement = await BindAsync(context).ConfigureAwait(false);
            // A null statement makes the using a no-op, so non-guest requests run the pipeline
            // unscoped.
            using (statement?.Enter())
            {
                await next().ConfigureAwait(false);
            }
        });
        return app;
    }

    /// <summary>Resolves the guest statement for this request, or nothing when there is none.</summary>
    internal static async Task<Statement?> BindAsync(HttpContext context)
    {
        IPreviewReviewGuests? guests = context.RequestServices.GetService<IPreviewReviewGuests>();
        // All three checks must pass: a registered guest service, a preview person on the
        // principal, and a preview user name.
        if (guests is null || !PreviewEndpoints.TryPerson(context.User, out PreviewPerson person)
            || !PreviewUserHelper.IsPreviewUserName(person.UserName))
        {
            return null;
        }
        PreviewReviewBinding? binding = await guests
            .BindAsync(person, name => context.Request.Cookies[name], context.RequestAborted)
            .ConfigureAwait(false);
        ActingSubject guest = person.Acting;
        IReadOnlyDictionary<string, PersonPreviewReviewGuest>? pages = binding is null
            ? null
            : await guests.PagesByStoreAsync(binding, guest, context.RequestAborted)
                .ConfigureAwait(false);
        // A binding with no pages yields no statement, so a guest with nothing to read gets no
        // scope rather than an empty one.
        return binding is null || pages is null || pages.Count == 0
            ? null
            : new Statement(guest, binding.ReviewId, pages);
    }

    /// <summary>
    /// The guest reading binding: the acting guest, the review and its pages
    /// by store.
    /// </summary>
    internal sealed record Statement(
        ActingSubject Guest,
        Guid ReviewId,
        IReadOnlyDictionary<string, PersonPreviewReviewGuest> PagesByStore)
    {
        /// <summary>Enters the reading scope; disposing it leaves the scope.</summary>
        public IDisposable Enter() => ReviewGuestReading.Enter(Guest, ReviewId, PagesByStore);
    }
}
