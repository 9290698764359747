using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace Ixrovik.Server.Web.Mvc.Hosting;

/// <summary>
/// Drives ASP.NET MVC 5 controllers on the neutral host: matches
/// <see cref="RouteTable.Routes"/> against the request, binds action parameters
/// from route values, the query string and a JSON body, then executes the action.
/// Injectable controller constructor dependencies are resolved from a
/// per-request <see cref="IServiceScope"/>.
/// </summary>
public class IxrovikMvcDispatcher
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, List<Type>> _controllers = new(StringComparer.OrdinalIgnoreCase);

    public IxrovikMvcDispatcher(
        IEnumerable<Assembly> controllerAssemblies,
        ILogger<IxrovikMvcDispatcher>? logger = null)
    {
        _logger = logger ?? NullLogger<IxrovikMvcDispatcher>.Instance;
        foreach (var assembly in controllerAssemblies)
        {
            foreach (var type in ControllerTypes(assembly))
            {
                // The filters in ControllerTypes guarantee the name ends with "Controller", so
                // "HomeController" becomes the key "Home".
                var name = type.Name[..^"Controller".Length];
                if (!_controllers.TryGetValue(name, out var types))
                {
                    _controllers[name] = types = [];
                }
                // The same assembly can be passed twice; this keeps each type once per name.
                if (!types.Contains(type))
                {
                    types.Add(type);
                }
            }
        }
    }

    // Controller names are discovered by scanning each assembly's metadata and
    // loading only the controller types. Unlike Assembly.GetTypes(), this never
    // materialises every other type in the assembly, which could force-load
    // unrelated assemblies and fail when their dependencies are missing.
    // Assemblies without a physical file fall back to GetTypes.

    /// <summary>
    /// Every controller type of <paramref name="assembly"/>, located by scanning
    /// its metadata for controller-named types instead of loading the whole
    /// assembly. Falls back to <see cref="Assembly.GetTypes"/> when the assembly
    /// has no physical file to scan (dynamic assemblies).
    /// </summary>
    internal static IEnumerable<Type> ControllerTypes(Assembly assembly)
    {
        return ControllerCandidates(assembly)
            .Where(type => !type.IsAbstract
                && typeof(Controller).IsAssignableFrom(type)
                && type.Name.EndsWith("Controller", StringComparison.Ordinal));
    }

    private static IEnumerable<Type> ControllerCandidates(Assembly assembly)
    {
        string? location = null;
        try
        {
            // Location can throw on assemblies without a file; this leaves location null so
            // GetTypes is used instead.
            location = assembly.IsDynamic ? null : assembly.Location;
        }
        catch (NotSupportedException)
        {
        }
        if (string.IsNullOrEmpty(location) || !File.Exists(location))
        {
            return assembly.GetTypes();
        }

        var names = new List<string>();
        using (var stream = File.OpenRead(location))
        using (var peReader = new PEReader(stream))
        {
            var metadata = peReader.GetMetadataReader();
            foreach (var handle in metadata.TypeDefinitions)
            {
                var definition = metadata.GetTypeDefinition(handle);
                // Only names are filtered here; the base-class check is left to ControllerTypes
                // once the type is loaded.
                if ((definition.Attributes & TypeAttributes.Abstract) != 0
                    || !metadata.GetString(definition.Name).EndsWith("Controller", StringComparison.Ordinal))
                {
                    continue;
                }
                names.Add(RuntimeTypeName(metadata, definition));
            }
        }
        // GetType can still fail at load time (e.g. an unloadable dependency);
        // skip such names.
        return names
            .Select(name => assembly.GetType(name, throwOnError: false))
            .Where(type => type != null)!;
    }

    private static string RuntimeTypeName(MetadataReader metadata, TypeDefinition definition)
    {
        var name = metadata.GetString(definition.Name);
        var declaring = definition.GetDeclaringType();
        if (!declaring.IsNil)
        {
            // Nested types are named Outer+Inner, the form Assembly.GetType expects; only the
            // outermost type carries the namespace.
            return RuntimeTypeName(metadata, metadata.GetTypeDefinition(declaring)) + "+" + name;
        }
        var ns = metadata.GetString(definition.Namespace);
        return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
    }

    private Type? ResolveControllerType(string? controllerName, Route route)
    {
        if (!_controllers.TryGetValue(controllerName ?? string.Empty, out var types) || types.Count == 0)
        {
            return null;
        }
        if (route.Namespaces is not null)
        {
            // When a route lists namespaces, a controller in one of them or in a child namespace
            // wins; "App" matches "App.Admin" but not "AppX". Otherwise the first registered type
            // is used.
            var scoped = types.FirstOrDefault(type => route.Namespaces.Any(ns =>
                string.Equals(type.Namespace, ns, StringComparison.OrdinalIgnoreCase)
                || (type.Namespace?.StartsWith(ns + ".", StringComparison.OrdinalIgnoreCase) ?? false)));
            if (scoped is not null)
            {
                return scoped;
            }
        }
        // With no namespace match, the type seen first during assembly scanning wins, so assembly
        // order decides between same-named controllers.
        return types[0];
    }

    /// <summary>
    /// Tries to dispatch the request through the registered MVC routes. Returns
    /// <c>false</c> when no route/action matched.
    /// </summary>
    public async Task<bool> TryDispatchAsync(HttpContext httpContext)
    {
        // MVC models legitimately read the request body with synchronous
        // JSON.NET / Request.InputStream calls; enable body-stream sync IO
        // for this request.
        httpContext.Features.Get<IHttpBodyControlFeature>()?.AllowSynchronousIO = true;

        var path = httpContext.Request.Path.Value?.Trim('/') ?? string.Empty;
        foreach (Route route in RouteTable.Routes)
        {
            var routeValues = MatchRoute(route, path, httpContext.Request.Method,
                new HttpContextBase(httpContext));
            if (routeValues is null || !routeValues.TryGetValue("controller", out var controllerName))
            {
                continue;
            }
            var controllerType = ResolveControllerType(controllerName?.ToString(), route);
            if (controllerType is null)
            {
                continue;
            }
            var actionName = routeValues.GetValueOrDefault("action")?.ToString() ?? "Index";
            var action = SelectAction(controllerType, actionName, httpContext.Request.Method);
            if (action is null)
            {
                continue;
            }
            await InvokeAction(httpContext, controllerType, action, routeValues);
            return true;
        }
        return false;
    }

    private static Dictionary<string, object>? MatchRoute(Route route, string requestPath,
        string httpMethod, HttpContextBase httpContext)
    {
        // A matched route value is a route *value* only when the request
        // actually supplied it: optional segments absent from the URL are
        // left out of the values. Controllers check them with the MVC idiom
        // `value == null`, so carrying the UrlParameter placeholder along
        // would fail that check and take the wrong branch.
        static Dictionary<string, object>? Finalize(Route route,
            Dictionary<string, object> values, HttpContextBase httpContext)
        {
            // The keys are copied to a list first because removing from the dictionary while
            // enumerating it would throw.
            foreach (var absent in values.Where(pair => pair.Value is UrlParameter)
                .Select(pair => pair.Key).ToList())
            {
                values.Remove(absent);
            }
            if (!SatisfiesValueConstraints(route, values, httpContext))
            {
                return null;
            }
            return values;
        }

        // HTTP-method constraints are decided at the route, not per action.
        foreach (var constraint in route.Constraints.Values)
        {
            // Only HttpMethodConstraint is checked at this point, so a wrong verb rejects the
            // route before any segment work.
            if (constraint is HttpMethodConstraint methodConstraint
                && !methodConstraint.AllowedMethods.Contains(httpMethod, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        var pattern = route.Url.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var segments = requestPath.Length == 0
            ? []
            : requestPath.Split('/');
        // Defaults seed the values so that an absent optional segment still yields its default
        // controller or action; the case-insensitive comparer makes "Controller" and "controller"
        // the same key.
        var values = new Dictionary<string, object>(route.Defaults, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < pattern.Length; i++)
        {
            var part = pattern[i];
            if (part.StartsWith("{*", StringComparison.Ordinal))
            {
                var catchAll = part[2..^1];
                values[catchAll] = string.Join('/', segments.Skip(i));
                // A catch-all takes every remaining request segment joined by '/', including none,
                // so the route matches at once and later pattern segments are never checked.
                return Finalize(route, values, httpContext);
            }
            if (i >= segments.Length)
            {
                // Request ran out of segments: every remaining route segment
                // must be an optional parameter.
                for (var j = i; j < pattern.Length; j++)
                {
                    // A missing segment is allowed only when the route has a default for that
                    // parameter; a literal or an undefaulted parameter makes the route fail.
                    if (!pattern[j].StartsWith('{') || !pattern[j].EndsWith('}')
                        || !values.ContainsKey(pattern[j][1..^1]))
                    {
                        return null;
                    }
                }
                return Finalize(route, values, httpContext);
            }
            if (part.StartsWith('{') && part.EndsWith('}'))
            {
                values[part[1..^1]] = Uri.UnescapeDataString(segments[i]);
            }
            else if (!part.Equals(segments[i], StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }
        // More request segments than pattern segments is no match; fewer was already handled
        // inside the loop.
        return segments.Length <= pattern.Length ? Finalize(route, values, httpContext) : null;
    }

    private static bool SatisfiesValueConstraints(Route route, Dictionary<string, object> values,
        HttpContextBase httpContext)
    {
        var valueDictionary = new RouteValueDictionary(values);
        foreach (var (key, constraint) in route.Constraints)
        {
            // Method constraints were already checked before segment matching and are skipped
            // here.
            if (constraint is HttpMethodConstraint)
            {
                continue;
            }
            if (constraint is IRouteConstraint routeConstraint)
            {
                if (!routeConstraint.Match(httpContext, route, key, valueDictionary, RouteDirection.IncomingRequest))
                {
                    return false;
                }
                continue;
            }
            if (constraint is string pattern)
            {
                var value = values.TryGetValue(key, out var actual)
                    ? Convert.ToString(actual) ?? string.Empty
                    : string.Empty;
                // A string constraint must match the whole value, so it is wrapped in ^( )$; the
                // parentheses keep an alternation such as "a|b" anchored on both sides. A missing
                // value is tested as the empty string.
                if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^(" + pattern + ")$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private static MethodInfo? SelectAction(Type controllerType, string actionName, string httpMethod)
    {
        // Verb-attributed overloads beat unattributed ones of the same name.
        var candidates = ActionMethods(controllerType)
            .Where(m => ActionNameMatches(m, actionName))
            .ToList();
        // The first pass accepts only methods carrying a matching verb attribute; the second also
        // accepts unattributed methods. An attributed method with a non-matching verb is never
        // chosen.
        return candidates.FirstOrDefault(m => MethodMatches(m, httpMethod, requireAttribute: true))
               ?? candidates.FirstOrDefault(m => MethodMatches(m, httpMethod, requireAttribute: false));
    }

    internal static IEnumerable<MethodInfo> ActionMethods(Type controllerType)
    {
        // Public instance methods declared on Controller subclasses (not on
        // Controller itself), excluding special-name and [NonAction] methods.
        return controllerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => !m.IsSpecialName
                        && m.GetCustomAttribute<NonActionAttribute>() is null
                        && typeof(Controller).IsAssignableFrom(m.DeclaringType)
                        && m.DeclaringType != typeof(Controller));
    }

    private static bool ActionNameMatches(MethodInfo method, string actionName)
    {
        return (method.GetCustomAttribute<ActionNameAttribute>()?.Name ?? method.Name)
            .Equals(actionName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MethodMatches(MethodInfo method, string httpMethod, bool requireAttribute)
    {
        var verbs = new List<string>();
        foreach (Attribute attribute in method.GetCustomAttributes())
        {
            switch (attribute)
            {
                case HttpGetAttribute or System.Web.Http.HttpGetAttribute:
                    verbs.Add("GET");
                    break;
                case HttpPostAttribute or System.Web.Http.HttpPostAttribute:
                    verbs.Add("POST");
                    break;
                case HttpPutAttribute or System.Web.Http.HttpPutAttribute:
                    verbs.Add("PUT");
                    break;
                case HttpDeleteAttribute or System.Web.Http.HttpDeleteAttribute:
                    verbs.Add("DELETE");
                    break;
                case AcceptVerbsAttribute accept:
                    verbs.AddRange(accept.Verbs);
                    break;
            }
        }
        if (verbs.Count == 0)
        {
            // With no verb attribute the method accepts any verb, but only in the fallback pass.
            return !requireAttribute;
        }
        // HEAD is served by GET actions, so a HEAD request picks the same action a GET would.
        if (httpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            httpMethod = "GET";
        }
        return verbs.Contains(httpMethod, StringComparer.OrdinalIgnoreCase);
    }

    private async Task InvokeAction(HttpContext httpContext, Type controllerType,
        MethodInfo action, Dictionary<string, object> routeValues)
    {
        var contextBase = new HttpContextBase(httpContext);

        // Injectable controller constructor dependencies come from a
        // per-request scope.
        using var scope = httpContext.RequestServices.CreateScope();
        // The controller is built from the request scope, so scoped dependencies share that scope
        // and are disposed with it when this method returns.
        var controller = (Controller)ActivatorUtilities.CreateInstance(
            scope.ServiceProvider, controllerType);
        var controllerContext = new ControllerContext(contextBase, routeValues, controller);
        controller.ControllerContext = controllerContext;

        // The chosen controller and action are published as a request feature for later components
        // to read.
        httpContext.Features.Set(new MvcDispatchedAction(controllerType, action));

        // The service-scope chain (IMvcActionScope) and the MVC
        // filter/exception pipeline wrap parameter binding and action
        // execution, so a scope's unit of work commits or rolls back around
        // the action's persistence before its response reaches the transport.
        var upgradeWebSocket = false;
        Exception? unhandled = null;
        try
        {
            // Binding, filters and result execution all run inside the action scopes, so a scope
            // sees a binding failure or an action exception before it reaches the outer handler.
            await InActionScopesAsync(httpContext, scope.ServiceProvider, async () =>
            {
                (object[] arguments, Dictionary<string, object?> argumentValues) bindings;
                try
                {
                    bindings = await BindParameters(httpContext, controllerContext, action, routeValues);
                }
                catch (ParameterBindingException bindFailure)
                {
                    // A model-binding failure is a 400 Bad Request, not a 500.
                    new HttpStatusCodeResult(400, bindFailure.Message).ExecuteResult(controllerContext);
                    // Returning normally after writing 400 lets the action scopes complete as a
                    // success rather than an exception.
                    return;
                }

                var descriptor = new ActionDescriptor(action);
                var executing = new ActionExecutingContext(controllerContext, descriptor,
                    bindings.argumentValues);
                controller.OnActionExecuting(executing);

                Exception? actionException = null;
                ActionResult? result;
                if (executing.Result is not null)
                {
                    // An action filter short-circuited the action.
                    result = executing.Result;
                }
                else
                {
                    try
                    {
                        result = await ExecuteAction(controller, action, bindings.arguments);
                    }
                    catch (TargetInvocationException failure)
                    {
                        // Reflection wraps action exceptions; the inner one is used so filters and
                        // logs see the real failure.
                        actionException = failure.InnerException ?? failure;
                        result = null;
                    }
                    catch (Exception failure)
                    {
                        actionException = failure;
                        result = null;
                    }
                    var executed = new ActionExecutedContext(controllerContext, descriptor, actionException)
                    {
                        Result = result
                    };
                    controller.OnActionExecuted(executed);
                    // A filter can mark the exception handled, in which case its Result is
                    // executed instead of rethrowing.
                    if (actionException is not null && !executed.ExceptionHandled)
                    {
                        // The exception is remembered so the outer catch handles only this exact
                        // instance; other exceptions, including those thrown by scopes, pass
                        // through.
                        unhandled = actionException;
                        // ExceptionDispatchInfo keeps the original stack trace while rethrowing
                        // through the scope chain.
                        ExceptionDispatchInfo.Throw(actionException);
                    }
                    result = executed.Result;
                }

                // The upgrade is deferred until after the scopes finish, so the socket stays open
                // for the callback's lifetime outside the scopes.
                if (IxrovikWebSocketBridge.GetPendingCallback(httpContext) is not null
                    && httpContext.WebSockets.IsWebSocketRequest)
                {
                    // AspNetWebSocketContext upgrade: the action called
                    // HttpContext.AcceptWebSocketRequest; the host completes the
                    // WebSocket handshake (101) and hands the open
                    // WebSocket to the registered callback.
                    upgradeWebSocket = true;
                    return;
                }

                // Cookies are flushed before the result runs, so they are set while the headers
                // can still be written.
                contextBase.Response.FlushCookies();
                result?.ExecuteResult(controllerContext);
            });
        }
        catch (Exception failure) when (unhandled is not null && ReferenceEquals(failure, unhandled))
        {
            _logger.LogError(failure, "Unhandled exception in {Controller}.{Action}.",
                controllerType.Name, action.Name);
            // Once the response has started, the status can no longer change; only the log
            // remains.
            if (!httpContext.Response.HasStarted)
            {
                httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            }
        }

        // The callback runs after the try block, so its exceptions are not turned into a 500 and
        // propagate to the caller.
        if (upgradeWebSocket)
        {
            var callback = IxrovikWebSocketBridge.GetPendingCallback(httpContext)!;
            using var webSocket = await httpContext.WebSockets.AcceptWebSocketAsync();
            await callback(new AspNetWebSocketContext(webSocket));
        }
    }

    internal sealed class ParameterBindingException(string parameterName, string message)
        : Exception(message)
    {
        public string ParameterName { get; } = parameterName;
    }

    /// <summary>
    /// Wraps the action invocation in the request's resolved
    /// <see cref="IMvcActionScope"/> services, the first registered being the
    /// outermost.
    /// </summary>
    private static Task InActionScopesAsync(HttpContext httpContext, IServiceProvider services,
        Func<Task> invocation)
    {
        var actionScopes = services.GetServices<IMvcActionScope>().Where(s => s is not null).ToArray();
        Func<Task> next = invocation;
        // Building from the last scope inward makes the first registered scope the outermost
        // wrapper.
        for (var i = actionScopes.Length - 1; i >= 0; i--)
        {
            var scope = actionScopes[i];
            var inner = next;
            next = () => scope.InvokeAsync(httpContext, inner);
        }
        return next();
    }

    private static async Task<ActionResult?> ExecuteAction(Controller controller, MethodInfo action,
        object?[] arguments)
    {
        var result = action.Invoke(controller, arguments);
        if (result is Task<ActionResult?> typedTask)
        {
            return await typedTask;
        }
        if (result is Task task)
        {
            await task;
            // Task<T> with a T other than ActionResult? is read through reflection; a plain Task
            // has no Result property and yields null.
            return task.GetType().GetProperty("Result")?.GetValue(task) as ActionResult;
        }
        return result as ActionResult;
    }

    /// <summary>
    /// Binds the action parameters: a JSON body binds the parameter decorated
    /// with <c>[FromBody]</c>, a parameter whose name matches a top-level body
    /// property, or a complex parameter as a whole; otherwise parameters are
    /// taken from form, route values and the query string.
    /// </summary>
    private static async Task<(object?[] arguments, Dictionary<string, object?> values)>
        BindParameters(HttpContext httpContext, ControllerContext controllerContext,
            MethodInfo action, Dictionary<string, object> routeValues)
    {
        ParameterInfo[] parameters = action.GetParameters();
        var positional = new object?[parameters.Length];
        var named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (parameters.Length == 0)
        {
            return (positional, named);
        }

        // The body is read even when no parameter needs it, so every JSON request is buffered
        // here.
        var body = await ReadJsonBody(httpContext);

        // Cache the parsed JSON body so later model binding can reuse it
        // without consuming the already-read request stream.
        DispatcherRawJsonBody.Remember(httpContext, body);

        // The form is read only when some parameter is a simple collection; other parameters never
        // read the form.
        IFormCollection? form = httpContext.Request.HasFormContentType
                                && parameters.Any(BindsFromRequestValues)
            ? await httpContext.Request.ReadFormAsync()
            : null;
        for (var index = 0; index < parameters.Length; index++)
        {
            ParameterInfo parameter = parameters[index];
            positional[index] = BindParameter(parameter, controllerContext, routeValues, httpContext, body, form);
            // Parameter names are keyed case-insensitively, so two parameters differing only by
            // case keep the last value here.
            named[parameter.Name!] = positional[index];
        }
        return (positional, named);
    }

    internal static object? BindParameter(ParameterInfo parameter, ControllerContext controllerContext,
        IReadOnlyDictionary<string, object> routeValues, HttpContext httpContext,
        JToken? body, IFormCollection? form)
    {
        Type type = parameter.ParameterType;

        // A parameter (or parameter type) decorated with a custom model binder
        // attribute is bound entirely by that binder - it bypasses the default
        // binding logic below, including [FromBody]/[FromUri].
        var customBinder = parameter.GetCustomAttributes().OfType<CustomModelBinderAttribute>().FirstOrDefault()
                               ?? type.GetCustomAttributes(false).OfType<CustomModelBinderAttribute>().FirstOrDefault();
        if (customBinder is not null)
        {
            return customBinder.GetBinder().BindModel(controllerContext, new ModelBindingContext
            {
                ModelType = type,
                ModelName = parameter.Name!
            });
        }

        bool fromBody = parameter.GetCustomAttribute<System.Web.Http.FromBodyAttribute>() is not null;
        bool fromUri = parameter.GetCustomAttribute<System.Web.Http.FromUriAttribute>() is not null;

        // An explicit [FromBody] parameter always binds from the JSON body.
        if (fromBody)
        {
            // With no JSON body, a [FromBody] parameter falls back to its default and skips every
            // other source.
            return body is not null ? body.ToObject(type) : DefaultValue(parameter);
        }

        if (!fromUri && body is not null)
        {
            // A top-level body property named like the parameter wins over binding the whole body,
            // even for a complex parameter.
            if (body is JObject bodyObject
                && bodyObject.TryGetValue(parameter.Name!, StringComparison.OrdinalIgnoreCase, out JToken? named))
            {
                return named.ToObject(type);
            }
            // An array body binds whole to any complex type; an object body does not bind whole to
            // a collection, e.g. List<int> with body {"a":1} falls through to request values.
            if (IsComplex(type) && (body is JArray || CollectionElementType(type) is null))
            {
                // A JSON body IS the model: bind it whole, unless a collection
                // parameter meets a non-array body.
                return body.ToObject(type);
            }
        }

        // A simple collection binds from request values: a repeated key
        // (?level=Fatal&level=Error) or indexed {name}[0] keys, ahead of the
        // scalar route/query probe, which would take only the first value.
        if (BindsFromRequestValues(parameter))
        {
            return BindSimpleCollection(parameter.Name!, type, routeValues,
                httpContext.Request.Query, form) ?? DefaultValue(parameter);
        }

        // Route values come before the query, so ?id=5 is ignored when the route supplied id; a
        // value that fails to convert gives the default, not an error.
        if (routeValues.TryGetValue(parameter.Name!, out object? routeValue) && routeValue is not null)
        {
            return ConvertSimple(routeValue.ToString()!, type) ?? DefaultValue(parameter);
        }

        string queryValue = httpContext.Request.Query[parameter.Name!].ToString();
        if (!string.IsNullOrEmpty(queryValue))
        {
            return ConvertSimple(queryValue, type) ?? DefaultValue(parameter);
        }

        // A complex parameter with no body property of its name may still bind
        // its own (simple) properties from the request: route values then the
        // query string.
        if (IsComplex(type) && type is { IsAbstract: false, IsInterface: false }
                            && type.GetConstructor(Type.EmptyTypes) is not null)
        {
            if (BindComplexFromValues(parameter.Name!, type, routeValues, httpContext.Request.Query)
                is { } complexValue)
            {
                return complexValue;
            }
        }

        return DefaultValue(parameter);
    }

    /// <summary>
    /// Builds a model's simple properties from route values then the query
    /// string - each looked up under its qualified name
    /// (<c>parameter.Property</c>) and then its plain name.
    /// Returns the populated instance, or <c>null</c> when the model has no
    /// writable simple property.
    /// </summary>
    internal static object? BindComplexFromValues(string parameterName, Type modelType,
        IReadOnlyDictionary<string, object> routeValues, IQueryCollection query)
    {
        var simpleProperties = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanWrite && property.GetIndexParameters().Length == 0
                               && !IsComplex(property.PropertyType))
            .ToList();
        if (simpleProperties.Count == 0)
        {
            return null;
        }
        object? instance = Activator.CreateInstance(modelType);
        foreach (var property in simpleProperties)
        {
            // The qualified key is tried first, so ?filter.Name=x beats ?Name=x for a parameter
            // named filter.
            string? raw = LookupValue(parameterName + "." + property.Name, routeValues, query)
                          ?? LookupValue(property.Name, routeValues, query);
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }
            // Values that fail to convert are skipped silently, leaving the property at its
            // constructor value.
            object? converted = ConvertSimple(raw, property.PropertyType);
            if (converted is not null)
            {
                property.SetValue(instance, converted);
            }
        }
        return instance;
    }

    /// <summary>
    /// A request value under <paramref name="key"/>, case-insensitive over
    /// route values then the query string.
    /// </summary>
    private static string? LookupValue(string key, IReadOnlyDictionary<string, object> routeValues,
        IQueryCollection query)
    {
        if (routeValues is not null)
        {
            foreach (var pair in routeValues)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)
                    && pair.Value is not null)
                {
                    return pair.Value.ToString();
                }
            }
        }
        // An empty query value counts as absent.
        return query is not null && query.TryGetValue(key, out var values)
               && !string.IsNullOrEmpty(values.ToString())
            ? values.ToString()
            : null;
    }

    /// <summary>
    /// Element type of a collection type (a one-dimensional array, or
    /// <c>List</c>, <c>IEnumerable</c>, <c>ICollection</c>, <c>IList</c>,
    /// <c>IReadOnlyCollection</c> or <c>IReadOnlyList</c> of T), or
    /// <c>null</c> when the type is not one.
    /// </summary>
    internal static Type? CollectionElementType(Type? type)
    {
        if (type is null || type == typeof(string))
        {
            return null;
        }
        if (type.IsArray)
        {
            // Multi-dimensional arrays are not collections here, as one list of values cannot fill
            // them.
            return type.GetArrayRank() == 1 ? type.GetElementType() : null;
        }
        if (!type.IsGenericType)
        {
            return null;
        }
        var definition = type.GetGenericTypeDefinition();
        if (definition != typeof(List<>) && definition != typeof(IEnumerable<>)
                                            && definition != typeof(ICollection<>)
                                            && definition != typeof(IList<>)
                                            && definition != typeof(IReadOnlyCollection<>)
                                            && definition != typeof(IReadOnlyList<>))
        {
            return null;
        }
        return type.GetGenericArguments()[0];
    }

    /// <summary>
    /// A simple-element collection parameter that binds from request values
    /// (form, route or query string) - excluded when it is directed elsewhere
    /// by [FromBody] or a custom binder.
    /// </summary>
    internal static bool BindsFromRequestValues(ParameterInfo parameter)
    {
        var elementType = CollectionElementType(parameter.ParameterType);
        return elementType is not null && !IsComplex(elementType)
               && parameter.GetCustomAttribute<System.Web.Http.FromBodyAttribute>() is null
               && !parameter.GetCustomAttributes().OfType<CustomModelBinderAttribute>().Any()
               && !parameter.ParameterType.GetCustomAttributes(false)
                   .OfType<CustomModelBinderAttribute>().Any();
    }

    /// <summary>
    /// Binds a repeated-key (or indexed-key) collection parameter from the
    /// values submitted under its name, looked up in the form body, then the
    /// route values, then the query string. Indexed keys
    /// (<c>name[0]=..&amp;name[1]=..</c>) are taken in index order. Nothing
    /// submitted returns null (the parameter's default); blank values are
    /// skipped. An unparseable value is a 400 Bad Request.
    /// </summary>
    internal static object? BindSimpleCollection(string name, Type collectionType,
        IReadOnlyDictionary<string, object> routeValues, IQueryCollection query, IFormCollection? form)
    {
        var elementType = CollectionElementType(collectionType)
                             ?? throw new ArgumentException($"'{collectionType}' is not a bindable collection type.", nameof(collectionType));
        // The first source with any value wins entirely; values are not merged across form, route
        // and query.
        var rawValues = RawValues(name, form) ?? RawRouteValues(name, routeValues)
                        ?? RawValues(name, query);
        if (rawValues is null)
        {
            return null;
        }

        var instances = new List<object>(rawValues.Count);
        foreach (var raw in rawValues)
        {
            // Blank entries are dropped, so ?ids=&ids=3 yields one element.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            object? converted = ConvertSimple(raw, elementType);
            // Unlike scalars, a bad element throws a ParameterBindingException, which becomes a
            // 400 rather than the default.
            if (converted is null)
            {
                throw new ParameterBindingException(name,
                    $"The value '{raw}' of parameter '{name}' is not a valid {(Nullable.GetUnderlyingType(elementType) ?? elementType).Name}.");
            }
            instances.Add(converted);
        }

        if (collectionType.IsArray)
        {
            var array = Array.CreateInstance(elementType, instances.Count);
            for (var i = 0; i < instances.Count; i++)
            {
                array.SetValue(instances[i], i);
            }
            return array;
        }

        // Every non-array collection type listed is satisfied by List<T>.
        var list = (System.Collections.IList)Activator.CreateInstance(
            typeof(List<>).MakeGenericType(elementType))!;
        foreach (var element in instances)
        {
            list.Add(element);
        }
        return list;
    }

    /// <summary>
    /// The raw values submitted under <paramref name="name"/> in
    /// <paramref name="source"/> - exact (case-insensitive) key first,
    /// else the indexed shape <c>name[0]=..&amp;name[1]=..</c>,
    /// ordered by index and required dense from 0 (a gap is a 400).
    /// Null means nothing was submitted under this name.
    /// </summary>
    private static IReadOnlyList<string>? RawValues(string name,
        IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>>? source)
    {
        if (source is null)
        {
            return null;
        }
        var indexed = new SortedDictionary<int, string>();
        foreach (var pair in source)
        {
            var key = pair.Key;
            var values = pair.Value;
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                // An exact key returns at once, ignoring any indexed keys for the same name.
                return values.ToArray();
            }
            // The length check ensures at least one character between "[" and "]";
            // NumberStyles.None rejects signs and spaces, so name[-1] or name[ 1] are not indices.
            if (key.Length > name.Length + 2
                && key.StartsWith(name + "[", StringComparison.OrdinalIgnoreCase)
                && key.EndsWith(']')
                && int.TryParse(key.AsSpan(name.Length + 1, key.Length - name.Length - 2),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index))
            {
                // Only the first value under each indexed key is kept; repeating name[0] keeps
                // just its first entry.
                indexed[index] = values.FirstOrDefault()!;
            }
        }
        if (indexed.Count == 0)
        {
            return null;
        }
        var expected = 0;
        foreach (var index in indexed.Keys)
        {
            // Keys are sorted, so a gap appears as the first mismatch; e.g. indices 0,1,3 fail at
            // expected 2.
            if (index != expected)
            {
                throw new ParameterBindingException(name,
                    $"The indexed values of parameter '{name}' must be numbered from {name}[0] without gaps ({name}[{expected}] is missing).");
            }
            expected++;
        }
        return indexed.Values.ToList();
    }

    /// <summary>
    /// Raw values under the route-value table: exact (case-insensitive)
    /// key carrying an enumerable of strings or a single value.
    /// </summary>
    private static IReadOnlyList<string>? RawRouteValues(string name,
        IReadOnlyDictionary<string, object>? routeValues)
    {
        if (routeValues is null)
        {
            return null;
        }
        foreach (var pair in routeValues)
        {
            var key = pair.Key;
            var value = pair.Value;
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && value is not null)
            {
                // A string is itself IEnumerable<char>, not IEnumerable<string>; the extra check
                // keeps a single value as one element.
                return value is System.Collections.Generic.IEnumerable<string> strings && value is not string
                    ? strings.ToList()
                    : new[] { value.ToString()! };
            }
        }
        return null;
    }

    /// <summary>
    /// Parses the request body as JSON, or null when the body is empty, not
    /// JSON, or not declared as JSON.
    /// </summary>
    private static async Task<JToken?> ReadJsonBody(HttpContext httpContext)
    {
        // Any content type containing "json" counts, so a type such as application/problem+json is
        // read too.
        if (!(httpContext.Request.ContentType ?? string.Empty).Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Buffering lets the body be read again; the position is reset before and after so other
        // readers start at the beginning.
        httpContext.Request.EnableBuffering();
        httpContext.Request.Body.Position = 0;
        using var reader = new StreamReader(httpContext.Request.Body, leaveOpen: true);
        string raw = await reader.ReadToEndAsync();
        httpContext.Request.Body.Position = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            return JToken.Parse(raw);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like no body, so parameters fall back to route and query
            // values instead of failing.
            return null;
        }
    }

    private static bool IsComplex(Type type)
    {
        // Nullable types count as simple, so int? binds from route or query like int;
        // ConvertSimple unwraps them.
        return type != typeof(string)
               && !type.IsPrimitive
               && !type.IsEnum
               && type != typeof(Guid)
               && type != typeof(DateTime)
               && type != typeof(decimal)
               && Nullable.GetUnderlyingType(type) is null;
    }

    private static object? ConvertSimple(string value, Type targetType)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        try
        {
            if (type == typeof(string))
            {
                return value;
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(value);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value, ignoreCase: true);
            }
            // Invariant culture makes "1.5" parse the same on every server locale.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch
        {
            // Any parse failure becomes null; callers choose between the default and a 400.
            return null;
        }
    }

    private static object? DefaultValue(ParameterInfo parameter)
    {
        return parameter.HasDefaultValue
            ? parameter.DefaultValue
            : parameter.ParameterType.IsValueType
                ? Activator.CreateInstance(parameter.ParameterType)
                : null;
    }
}
