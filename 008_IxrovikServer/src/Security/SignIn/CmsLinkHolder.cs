/*
 * Pairs an editor's account record with that account's subject id for the link callback. Of reads
 * the id from the record itself, so a holder built through Of always has a subject id that matches
 * its account.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Routing;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Http.Json;
using Ixrovik.Integrations.Kit;
using Ixrovik.Security;
using Ixrovik.Settings;
using Ixrovik.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The link callback's holder for an editor's identity: that account's own subject and the account record.
/// </summary>
internal sealed record CmsLinkHolder(
    Guid SubjectId,
    RuntimeUserRecord Account)
{
    internal static CmsLinkHolder Of(RuntimeUserRecord account)
    {
        // A null account throws ArgumentNullException here, before SubjectId is read, rather than
        // failing with a NullReferenceException on the next line.
        ArgumentNullException.ThrowIfNull(account);
        return new CmsLinkHolder(account.SubjectId, account);
    }
}
