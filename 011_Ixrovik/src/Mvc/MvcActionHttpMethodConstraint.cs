/*
 * Serves as a route constraint that lets a URL match only when the controller has a public
 * instance action of that name accepting the request's HTTP method. Action names follow ActionName
 * aliases, skip NonAction and special-name methods, and compare case-insensitively. When several
 * methods share a name, one that permits the method is enough. An action with no verb attribute
 * admits only GET and HEAD, and URL generation is never constrained.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Ixrovik.Mvc
{
    public sealed class MvcActionHttpMethodConstraint : IRouteConstraint
    {
        private readonly Type _controllerType;

        /// <summary>
        /// Anything that is not a Controller subclass is rejected at construction, so Match can
        /// reflect over the type without further checks.
        /// </summary>
        public MvcActionHttpMethodConstraint(Type controllerType)
        {
            if (controllerType == null)
                throw new ArgumentNullException(nameof(controllerType));
            if (!typeof(Controller).IsAssignableFrom(controllerType))
                throw new ArgumentException("The route target must be an MVC controller.", nameof(controllerType));
            _controllerType = controllerType;
        }

        public bool Match(
            HttpContextBase httpContext,
            Route route,
            string parameterName,
            RouteValueDictionary values,
            RouteDirection routeDirection)
        {
            if (routeDirection == RouteDirection.UrlGeneration)
                return true;
            // A missing action value converts to an empty string and a missing context gives a
            // null method, and IsAllowed refuses both.
            var actionName = Convert.ToString(values["action"]);
            var httpMethod = httpContext?.Request?.HttpMethod;
            return IsAllowed(_controllerType, actionName, httpMethod);
        }

        public static bool IsAllowed(Type controllerType, string actionName, string httpMethod)
        {
            if (controllerType == null
                || string.IsNullOrWhiteSpace(actionName)
                || string.IsNullOrWhiteSpace(httpMethod))
            {
                return false;
            }

            var candidateActions = controllerType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => IsActionNamed(method, actionName))
                .ToArray();
            return candidateActions.Any(method => IsMethodAllowed(method, httpMethod));
        }

        private static bool IsActionNamed(MethodInfo method, string actionName)
        {
            // Property accessors and operators are special-name methods and never count as
            // actions.
            if (method.IsSpecialName || method.IsDefined(typeof(NonActionAttribute), inherit: true))
                return false;

            var alias = method
                .GetCustomAttributes(typeof(ActionNameAttribute), inherit: true)
                .Cast<ActionNameAttribute>()
                .FirstOrDefault();
            // An ActionName alias replaces the method name, so a method Save aliased as store
            // answers only to store.
            var effectiveName = alias?.Name ?? method.Name;
            return string.Equals(effectiveName, actionName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMethodAllowed(MethodInfo action, string httpMethod)
        {
            var selectors = action
                .GetCustomAttributes(typeof(ActionMethodSelectorAttribute), inherit: true)
                .Cast<ActionMethodSelectorAttribute>()
                .ToArray();
            var hasHttpRestriction = false;

            // Every verb selector must admit the method, and the first one that does not rejects
            // this action.
            foreach (var selector in selectors)
            {
                if (selector is AcceptVerbsAttribute acceptVerbs)
                {
                    hasHttpRestriction = true;
                    if (!acceptVerbs.Verbs.Contains(httpMethod, StringComparer.OrdinalIgnoreCase))
                        return false;
                    continue;
                }

                var requiredVerb = GetRequiredVerb(selector.GetType());
                if (requiredVerb != null)
                {
                    hasHttpRestriction = true;
                    if (!string.Equals(requiredVerb, httpMethod, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }

            // Examples: an unattributed action admits GET and HEAD but not POST, and an [HttpGet]
            // action refuses HEAD because it requires exactly GET.
            return hasHttpRestriction
                || string.Equals(httpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(httpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetRequiredVerb(Type selectorType)
        {
            // Types are matched exactly, so a selector derived from one of these yields null and
            // counts as no restriction; HttpPatch is matched by its full type name instead of by
            // type.
            if (selectorType == typeof(HttpGetAttribute)) return "GET";
            if (selectorType == typeof(HttpPostAttribute)) return "POST";
            if (selectorType == typeof(HttpPutAttribute)) return "PUT";
            if (selectorType == typeof(HttpDeleteAttribute)) return "DELETE";
            return selectorType.FullName == "System.Web.Mvc.HttpPatchAttribute" ? "PATCH" : null;
        }
    }
}
