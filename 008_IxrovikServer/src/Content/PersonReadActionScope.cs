using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Web.Mvc.Hosting;
using Ixrovik.Users;

namespace Ixrovik.Server.Content;

/// <summary>
/// Runs each dispatched editor action reading as the request's person, so a store read as a
/// person answers from that person's own view and its refusals are named on the response.
/// </summary>
internal sealed class PersonReadActionScope : IMvcActionScope
{
    /// <summary>The verified person the request acts as; null where none is signed in.</summary>
    internal static ActingSubject? PersonOf(HttpContext context)
    {
        var subject = context.RequestServices.GetService<IActingSubjectAccessor>()?.Current;
        return subject is { Kind: ActingSubjectKind.Person } && !string.IsNullOrWhiteSpace(subject.SubjectId) ? subject : null;
    }

    public Task InvokeAsync(HttpContext context, Func<Task> action) =>
        PersonReadRefusals.RunAsPersonAsync(context, context.RequestServices.GetService<IContentStores>(), async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        });
}
