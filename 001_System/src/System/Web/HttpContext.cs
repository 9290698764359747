using Microsoft.AspNetCore.Http;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.WebSockets;

namespace System.Web;

/// <summary>
/// Shim that presents a <see cref="Microsoft.AspNetCore.Http.HttpContext"/> through the
/// classic <c>System.Web.HttpContextBase</c> API so that code written against that API
/// keeps working.
/// </summary>
public class HttpContextBase
{
    private Hashtable? _mockItems;

    public HttpContextBase(Microsoft.AspNetCore.Http.HttpContext inner)
    {
        Inner = inner;
        Request = new HttpRequestBase(inner.Request);
        Response = new HttpResponseBase(inner.Response);
        Server = new HttpServerUtilityBase();
    }

    /// <summary>
    /// Creates a standalone mock context with user-supplied request and response objects.
    /// </summary>
    protected HttpContextBase(HttpRequestBase request, HttpResponseBase response)
    {
        Inner = null;
        Request = request;
        Response = response;
        Server = new HttpServerUtilityBase();
    }

    /// <summary>
    /// Copy-constructor that shares the underlying context, request, response and server utility
    /// of an existing context.
    /// </summary>
    protected HttpContextBase(HttpContextBase other)
    {
        Inner = other.Inner;
        Request = other.Request;
        Response = other.Response;
        Server = other.Server;
    }

    /// <summary>The underlying ASP.NET Core HttpContext (null when constructed as a mock).</summary>
    public Microsoft.AspNetCore.Http.HttpContext? Inner { get; }

    /// <summary>The wrapped request.</summary>
    public HttpRequestBase Request { get; }

    /// <summary>The wrapped response.</summary>
    public HttpResponseBase Response { get; }

    /// <summary>Server utility helper.</summary>
    public HttpServerUtilityBase Server { get; }

    /// <summary>
    /// Shared item bag for the request lifetime.  Backed by the inner context's
    /// <c>Items</c> dictionary so state persists across middleware and handlers.
    /// Mock contexts get a simple in-memory Hashtable.
    /// </summary>
    public IDictionary Items
    {
        get
        {
            if (Inner != null)
            {
                // A fresh adapter per read, but it writes through to Inner.Items, so state set
                // here is seen by middleware reading the ASP.NET Core context.
                return new ItemsAdapter(Inner.Items);
            }

            // Created lazily once, so a mock context keeps the same table across reads.
            return _mockItems ??= new Hashtable();
        }
    }

    /// <summary>
    /// True when the incoming request is a WebSocket upgrade request.
    /// Delegates to the inner context's <c>WebSockets.IsWebSocketRequest</c> property.
    /// </summary>
    public bool IsWebSocketRequest => Inner?.WebSockets.IsWebSocketRequest ?? false;

    /// <summary>
    /// Stores the callback in the inner context's items under
    /// <see cref="IxrovikWebSocketBridge.CallbackKey"/>; it can be read back with
    /// <see cref="IxrovikWebSocketBridge.GetPendingCallback"/>.
    /// </summary>
    public void AcceptWebSocketRequest(Func<AspNetWebSocketContext, Task> callback)
    {
        // Throws NullReferenceException on a mock context, where Inner is null. Only records the
        // callback; the host must read it back via GetPendingCallback and perform the upgrade.
        Inner!.Items[IxrovikWebSocketBridge.CallbackKey] = callback;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Non-generic <c>IDictionary</c> view over an ASP.NET Core <c>IDictionary&lt;object, object?&gt;</c>.
    /// Reads and writes go straight to the inner dictionary; missing keys read as null.
    /// </summary>
    private sealed class ItemsAdapter : IDictionary
    {
        private readonly IDictionary<object, object?> _inner;

        public ItemsAdapter(IDictionary<object, object?> inner)
        {
            _inner = inner;
            // IsSynchronized is false; this lock object is not used by the adapter itself, so
            // callers locking on it gain nothing against the inner dictionary.
            SyncRoot = new object();
        }

        public object? this[object key]
        {
            // Missing keys read as null, matching Hashtable semantics rather than throwing
            // KeyNotFoundException.
            get => _inner.TryGetValue(key, out var v) ? v : null;
            set => _inner[key] = value!;
        }

        public bool Contains(object key) => _inner.ContainsKey(key);
        /// <summary>
        /// Uses the indexer, so adding an existing key overwrites instead of throwing as
        /// IDictionary.Add normally would.
        /// </summary>
        public void Add(object key, object? value) => _inner[key] = value!;
        public void Remove(object key) => _inner.Remove(key);
        public void Clear() => _inner.Clear();

        /// <summary>
        /// Keys and Values are copies; later changes to the dictionary are not reflected in them.
        /// </summary>
        public ICollection Keys => _inner.Keys.ToList();
        public ICollection Values => _inner.Values.ToList();

        public bool IsFixedSize => false;
        public bool IsReadOnly => false;
        public int Count => _inner.Count;
        public bool IsSynchronized => false;
        public object SyncRoot { get; }

        /// <summary>
        /// Enumerates a snapshot, so the dictionary may be modified during enumeration;
        /// ToDictionary throws if a key is null.
        /// </summary>
        public IDictionaryEnumerator GetEnumerator() =>
            new Hashtable(_inner.ToDictionary(p => p.Key, p => p.Value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() =>
            GetEnumerator();

        public void CopyTo(Array array, int index) =>
            throw new NotSupportedException();
    }
}

/// <summary>
/// Holds the well-known key used to store a WebSocket upgrade callback in <see cref="HttpContextBase.AcceptWebSocketRequest"/>.
/// </summary>
public static class IxrovikWebSocketBridge
{
    /// <summary>The <c>HttpContext.Items</c> key under which the accept-callback is stored.</summary>
    public const string CallbackKey = "__runtime.websocket.callback";

    /// <summary>
    /// Returns the WebSocket upgrade callback registered via <see cref="HttpContextBase.AcceptWebSocketRequest"/>,
    /// or null if no callback has been registered.
    /// </summary>
    public static Func<AspNetWebSocketContext, Task>? GetPendingCallback(Microsoft.AspNetCore.Http.HttpContext context)
    {
        // A value stored under the key with any other type reads as null rather than throwing.
        return context.Items.TryGetValue(CallbackKey, out var val) ? val as Func<AspNetWebSocketContext, Task> : null;
    }
}
