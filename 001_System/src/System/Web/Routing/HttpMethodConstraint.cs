using System.Collections.Generic;
using System.Linq;

namespace System.Web.Routing;

/// <summary>
/// Limits a route to the listed HTTP methods; the dispatcher rejects the route for any other
/// method before matching its segments.
/// </summary>
public class HttpMethodConstraint
{
    public HttpMethodConstraint(params string[] allowedMethods)
    {
        if (allowedMethods == null)
        {
            throw new ArgumentNullException(nameof(allowedMethods));
        }

        AllowedMethods = allowedMethods.ToList().AsReadOnly();
    }

    public ICollection<string> AllowedMethods { get; }
}
