using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using System.Net.Http;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>Endpoint boundary around Contentful's in-process OAuth ceremony, for proofs.</summary>
internal interface IContentfulIntegrationAuthorization
{
    /// <summary>Checks the OAuth state's client binding before leaving Ixrovik.</summary>
    Task ValidateAsync(HttpContext context, AuthenticationProperties properties);

    /// <summary>Exchanges the callback code, verifies the token, and returns it.</summary>
    Task<string> CompleteAsync(HttpContext context, AuthenticationProperties properties, string accessToken, HttpClient backchannel);
}
