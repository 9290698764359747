/*
 * Maps the administrator endpoints of the instant-updates turn-on dialog under one route group. A
 * GET probe returns each extension's status, and five POST steps go through the shared Map helper.
 * Map refuses requests RefuseMutation rejects, requires a store id, resolves the acting person,
 * trims the id, calls the step on ContentWebhookSubscriptions and shapes its result or error as
 * JSON. Nothing is mapped unless ContentWebhookSubscriptions is registered.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Content;
using Ixrovik.Server.Security;
using Microsoft.AspNetCore.Http;
using Ixrovik.Extensions.Changes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The body every turn-on dialog step posts.</summary>
internal sealed record ContentWebhookRequest(string StoreId, string? RemoteDefinitionId);

/// <summary>
/// The turn-on dialog's endpoints. Every one is an <b>administrator</b> act.
/// </summary>
internal static class ContentWebhookEndpoints
{
    /// <summary>
    /// Where the endpoints live. The only way in is an authenticated administrator.
    /// </summary>
    public const string Prefix = "/ixrovik/integrations/webhooks";

    /// <summary>
    /// Web defaults give camelCase names, and null values are left out, so a result whose
    /// Instructions is null has no "instructions" key in the response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Maps the endpoints; called only when the host mounted the integrations.</summary>
    public static void MapContentWebhookAdmin(this WebApplication app)
    {
        // Without the subscriptions service none of these routes are added.
        if (app.Services.GetService<ContentWebhookSubscriptions>() is null)
        {
            return;
        }

        // Paths below are relative to Prefix, so "/turn-on" is served at Prefix followed by
        // "/turn-on", and "" at Prefix itself.
        RouteGroupBuilder group = app.MapGroup(Prefix);

        // The dialog's probe: what each box can say.
        group.MapGet(
            "",
            async (HttpContext context) =>
            {
                // The probe only checks the administrator role; the POST steps go through
                // RefuseMutation instead.
                if (!AdministratorRequests.IsAdministrator(context.User))
                {
                    return Results.Forbid();
                }

                ContentWebhookSubscriptions service =
                    context.RequestServices.GetRequiredService<ContentWebhookSubscriptions>();
                try
                {
                    // The response body is a single object whose "extensions" property holds
                    // whatever StatusAsync returned.
                    return Results.Json(
                        new
                        {
                            extensions =
                                await service.StatusAsync(context.RequestAborted)
                                    .ConfigureAwait(false),
                        },
                        Json);
                }
                catch (Exception exception)
                    when (exception is Microsoft.Data.SqlClient.SqlException
                        or InvalidOperationException)
                {
                    // Only SQL errors and InvalidOperationException become a 503 here; any other
                    // exception propagates.
                    return Results.Problem(
                        "The instant-updates subscriptions could not be read.",
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });

        // The callback base comes from the request unless Ixrovik:PublicBaseUrl is configured; a
        // missing configuration service passes null through the null-conditional lookup.
        Map(group, "/turn-on", (service, context, request, administrator) =>
            service.TurnOnAsync(
                request.StoreId,
                ContentWebhookSubscriptions.CallbackBase(
                    context.Request,
                    context.RequestServices.GetService<Microsoft.Extensions.Configuration.IConfiguration>()
                        ?["Ixrovik:PublicBaseUrl"]),
                administrator,
                context.RequestAborted));

        // The instructions and remote steps discard the administrator argument.
        Map(group, "/instructions", (service, context, request, _) =>
            service.InstructionsAsync(request.StoreId, context.RequestAborted));

        // A missing remote definition id is passed on as an empty string, leaving its handling to
        // RegisterRemoteAsync.
        Map(group, "/remote", (service, context, request, _) =>
            service.RegisterRemoteAsync(
                request.StoreId,
                request.RemoteDefinitionId ?? string.Empty,
                context.RequestAborted));

        // Turn-off and cleanup both pass the administrator along with the store id.
        Map(group, "/turn-off", (service, context, request, administrator) =>
            service.TurnOffAsync(request.StoreId, administrator, context.RequestAborted));

        Map(group, "/cleanup", (service, context, request, administrator) =>
            service.RetryCleanupAsync(request.StoreId, administrator, context.RequestAborted));
    }

    /// <summary>
    /// Every POST step shares this wrapper, so each step delegate receives an already validated
    /// request and a non-null administrator.
    /// </summary>
    private static void Map(
        RouteGroupBuilder group,
        string path,
        Func<
            ContentWebhookSubscriptions,
            HttpContext,
            ContentWebhookRequest,
            ActingSubject,
            Task<ContentWebhookStepResult>> step)
    {
        // The request body is bound from JSON into ContentWebhookRequest.
        group.MapPost(
            path,
            async (HttpContext context, ContentWebhookRequest request) =>
            {
                // A non-null result from RefuseMutation is returned as-is and stops the request
                // before any other check.
                IResult? refuse = AdministratorRequests.RefuseMutation(context);
                if (refuse is not null)
                {
                    return refuse;
                }

                // No store, nothing said about one.
                if (string.IsNullOrWhiteSpace(request?.StoreId))
                {
                    // Answers 400 with an error object when the store id is missing, empty or only
                    // whitespace.
                    return Results.BadRequest(new
                    {
                        error = "storeId is required.",
                    });
                }

                // The administrator as a person.
                ActingSubject? administrator = PersonReadActionScope.PersonOf(context);
                // No person behind the request gives 401, even when RefuseMutation let it through.
                if (administrator is null)
                {
                    return Results.Unauthorized();
                }

                ContentWebhookSubscriptions service =
                    context.RequestServices.GetRequiredService<ContentWebhookSubscriptions>();
                try
                {
                    // The with expression hands the step a copy with a trimmed store id, so "
                    // shop " arrives as "shop"; RemoteDefinitionId is not trimmed.
                    ContentWebhookStepResult result = await step(
                            service,
                            context,
                            request with { StoreId = request.StoreId.Trim() },
                            administrator)
                        .ConfigureAwait(false);
                    // Every step answers with the same three fields, each omitted when null.
                    return Results.Json(
                        new
                        {
                            status = result.Status,
                            instructions = result.Instructions,
                            detail = result.Detail,
                        },
                        Json);
                }
                catch (ContentWebhookRefusedException exception)
                {
                    // A refusal keeps its own message and HTTP status code.
                    return Results.Json(new { error = exception.Message }, Json, statusCode: exception.StatusCode);
                }
                catch (Exception exception)
                    when (exception is Microsoft.Data.SqlClient.SqlException)
                {
                    // Only SQL errors become a 503 here; unlike the probe, an
                    // InvalidOperationException from a step is not caught.
                    return Results.Problem(
                        "The instant-updates subscription could not be written.",
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });
    }
}
