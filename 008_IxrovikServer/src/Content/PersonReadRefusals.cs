using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content;

/// <summary>
/// Reads on behalf of the request's person through <see cref="PersonReadRoute"/> and names the
/// refusals of stores read as a person on the response.
/// </summary>
internal static class PersonReadRefusals
{
    /// <summary>The response header that names a person read refusal.</summary>
    internal const string Header = "Ixrovik-Read-Refusal";

    /// <summary>Runs <paramref name="read"/> as the request's person; the refusals concerning it
    /// are named on the response.</summary>
    internal static Task<T> RunAsPersonAsync<T>(HttpContext context, IContentStores? stores, Func<Task<T>> read) =>
        PersonReadRoute.RunAsync(
            PersonReadActionScope.PersonOf(context),
            stores,
            read,
            refusals =>
            {
                if (refusals.Count > 0) Name(context.Response, new { refusals });
            },
            context.RequestAborted);

    /// <summary>Names <paramref name="refusal"/> on the response while its headers can still be set.</summary>
    internal static void Name(HttpResponse response, object refusal)
    {
        if (response.HasStarted) return;
        response.Headers[Header] = Uri.EscapeDataString(JsonSerializer.Serialize(refusal));
    }
}
