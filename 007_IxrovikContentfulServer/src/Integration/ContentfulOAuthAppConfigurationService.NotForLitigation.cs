/*
 * Declares the request shape for setting a Contentful OAuth app's client credentials with revision
 * and mutation tracking.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.Integration;

internal sealed record ContentfulOAuthAppRequest(
    string? ClientId,
    string? ClientSecret,
    int? ExpectedRevision,
    Guid MutationId);
