/*
 * These are helpers for domain-qualified account names, plus the ambient state that says who is
 * acting and who is logged in. AccountNames keeps one process-wide domain, which Qualify adds to
 * any name without a backslash and which comparisons and the built-in account names rely on. The
 * three scope types keep their state in AsyncLocal, so a marker set up in one async flow is seen
 * by the code it awaits, and Dispose undoes it. ScopedSystemActingSubjectAccessor reads those
 * scopes in a fixed order of precedence. AmbientUser holds one session's user, computes its
 * administrator flag and role names lazily, and resolves role ids through AccountIds.RoleIdsOf.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrovik.Users;

/// <summary>
/// Ixrovik account names are domain-qualified (<c>ixrovik\Name</c>).
/// </summary>
public static class AccountNames
{
    public const string DefaultDomain = "ixrovik";
    /// <summary>
    /// Reads and writes go through Volatile, so a domain set on one thread is seen by the others
    /// without a lock.
    /// </summary>
    private static string _domain = DefaultDomain;

    /// <summary>
    /// The domain every unqualified name is qualified with.
    /// </summary>
    public static string Domain => System.Threading.Volatile.Read(ref _domain);

    /// <summary>
    /// The domain is trimmed before it is checked, so " corp " is stored as "corp". Blank, null, or
    /// backslash-containing input throws instead of changing the domain.
    /// </summary>
    public static void UseDomain(string domain)
    {
        string normalized = (domain ?? string.Empty).Trim();
        if (normalized.Length == 0 || normalized.IndexOf('\\') >= 0)
        {
            throw new ArgumentException("An account domain is a non-empty name without a backslash.", nameof(domain));
        }

        System.Threading.Volatile.Write(ref _domain, normalized);
    }

    public static string Qualify(string name)
    {
        string value = (name ?? string.Empty).Trim();
        // Any name with a backslash is left as written; for example "Ann" becomes "ixrovik\Ann"
        // under the default domain.
        return value.IndexOf('\\') < 0 ? Domain + "\\" + value : value;
    }

    /// <summary>
    /// Takes the text after the last backslash, so "a\b\c" gives "c" and a name ending in a
    /// backslash gives an empty string. Null or empty input returns an empty string.
    /// </summary>
    public static string LocalName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        int separator = name.LastIndexOf('\\');
        return separator < 0 ? name : name.Substring(separator + 1);
    }

    /// <summary>
    /// These are recomputed on every read, so they follow any later UseDomain call.
    /// </summary>
    public static string Anonymous => Qualify("Anonymous");
    public static string SystemAdministrator => Qualify("Admin");

    /// <summary>
    /// Only the local part is compared, so "corp\anonymous" counts as anonymous under any domain.
    /// </summary>
    public static bool IsAnonymous(string name) => string.Equals(LocalName(name), "Anonymous", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If either side is blank the result is false. Otherwise both sides are qualified before an
    /// ordinal case-insensitive compare, so "Ann" and "ixrovik\ann" match under the default domain,
    /// while "corp\Ann" and "Ann" do not.
    /// </summary>
    public static bool SameAccount(string left, string right)
    {
        return !string.IsNullOrWhiteSpace(left) &&
               !string.IsNullOrWhiteSpace(right) &&
               string.Equals(Qualify(left), Qualify(right), StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class ActingSubjectOverrideScope : IDisposable
{
    private static readonly AsyncLocal<ScopeState> State = new AsyncLocal<ScopeState>();
    private readonly ScopeState _previous;
    private readonly ScopeState _current;
    private bool _disposed;

    public ActingSubjectOverrideScope(Content.ActingSubject subject)
    {
        // The subject is wrapped in a new ScopeState so that Dispose can tell this scope from
        // another one by reference, even when both carry the same subject.
        _current = new ScopeState(subject ?? throw new ArgumentNullException(nameof(subject)));
        _previous = State.Value;
        State.Value = _current;
    }

    public static Content.ActingSubject Current => State.Value?.Subject;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The previous value is restored only if this scope is still the one in effect. If a newer
        // scope has not been disposed yet, disposing an older one leaves the value unchanged.
        if (ReferenceEquals(State.Value, _current))
        {
            State.Value = _previous;
        }
    }

    private sealed class ScopeState
    {
        public ScopeState(Content.ActingSubject subject)
        {
            Subject = subject;
        }

        public Content.ActingSubject Subject { get; }
    }
}

/// <summary>
/// An explicit marker for ambient machine work the user did not initiate.
/// </summary>
public sealed class SystemOperationScope : IDisposable
{
    /// <summary>
    /// This counts nested scopes in the current async flow, and IsActive stays true until every one
    /// of them is disposed.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new AsyncLocal<int>();
    private bool _disposed;

    public SystemOperationScope()
    {
        Depth.Value = Depth.Value + 1;
    }

    public static bool IsActive => Depth.Value > 0;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The _disposed flag means a second Dispose does nothing, and Math.Max keeps the depth
        // from going below zero.
        Depth.Value = Math.Max(0, Depth.Value - 1);
    }
}

/// <summary>
/// The acting subject from the ambient scopes: an explicit
/// <see cref="ActingSubjectOverrideScope"/> first, the system administrator
/// inside a <see cref="SystemOperationScope"/>, and unknown otherwise.
/// </summary>
public sealed class ScopedSystemActingSubjectAccessor : IActingSubjectAccessor
{
    /// <summary>
    /// An override scope takes precedence over a system scope. When neither is active, the result
    /// is Unknown.
    /// </summary>
    public Content.ActingSubject Current
    {
        get
        {
            Content.ActingSubject subject = ActingSubjectOverrideScope.Current;
            if (subject != null)
            {
                return subject;
            }

            if (!SystemOperationScope.IsActive)
            {
                return Content.ActingSubject.Unknown;
            }

            // A new System subject is built on each read, named after whatever SystemAdministrator
            // qualifies to under the current domain.
            return new Content.ActingSubject(Content.ActingSubjectKind.System, null, AccountNames.SystemAdministrator);
        }
    }
}

/// <summary>
/// An explicit marker for work the machine performs on an agent's behalf
/// (LLM provider calls, agent tools).
/// </summary>
public sealed class AgentCallScope : IDisposable
{
    /// <summary>
    /// This uses the same depth counting as SystemOperationScope but keeps a separate AsyncLocal,
    /// so the two markers do not affect each other.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new AsyncLocal<int>();
    private bool _disposed;

    public AgentCallScope()
    {
        Depth.Value = Depth.Value + 1;
    }

    public static bool IsActive => Depth.Value > 0;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Depth.Value = Math.Max(0, Depth.Value - 1);
    }
}

/// <summary>
/// The CMS user the current logged-in browser session belongs to.
/// </summary>
public sealed class AmbientUser
{
    private readonly Lazy<bool> _isAdministrator;
    private readonly Lazy<IReadOnlyCollection<string>> _roleNames;
    private IReadOnlyCollection<string> _roleIds;

    /// <summary>
    /// The plain values are wrapped in delegates so that both constructors share one path. A null
    /// roleNames becomes an empty collection.
    /// </summary>
    public AmbientUser(
        string subjectId,
        string userName,
        string displayName,
        string email,
        bool isAuthenticated,
        bool isAdministrator,
        bool isLimitedPreviewUser,
        IReadOnlyCollection<string> roleNames)
        : this(
            subjectId,
            userName,
            displayName,
            email,
            isAuthenticated,
            () => isAdministrator,
            isLimitedPreviewUser,
            () => roleNames ?? Array.Empty<string>())
    {
    }

    public AmbientUser(
        string subjectId,
        string userName,
        string displayName,
        string email,
        bool isAuthenticated,
        Func<bool> isAdministrator,
        bool isLimitedPreviewUser,
        Func<IReadOnlyCollection<string>> roleNames)
    {
        // Only the user name is required. A blank subject id, display name or email is stored as
        // null further down.
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new ArgumentException("A user name is required.", nameof(userName));
        }

        if (isAdministrator == null)
        {
            throw new ArgumentNullException(nameof(isAdministrator));
        }

        if (roleNames == null)
        {
            throw new ArgumentNullException(nameof(roleNames));
        }

        SubjectId = string.IsNullOrWhiteSpace(subjectId) ? null : subjectId;
        UserName = userName;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        Email = string.IsNullOrWhiteSpace(email) ? null : email;
        IsAuthenticated = isAuthenticated;
        IsLimitedPreviewUser = isLimitedPreviewUser;
        // ExecutionAndPublication runs each delegate at most once, even when several threads read
        // at the same time, and because a factory is given, an exception the delegate throws is
        // cached and rethrown on every later read.
        _isAdministrator = new Lazy<bool>(isAdministrator, LazyThreadSafetyMode.ExecutionAndPublication);
        _roleNames = new Lazy<IReadOnlyCollection<string>>(
            () => roleNames() ?? Array.Empty<string>(),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The caller still has to pass a non-blank name, because the constructor rejects one. The
    /// result has no roles and is not authenticated.
    /// </summary>
    public static AmbientUser Anonymous(string userName)
    {
        return new AmbientUser(
            subjectId: null,
            userName: userName,
            displayName: null,
            email: null,
            isAuthenticated: false,
            isAdministrator: false,
            isLimitedPreviewUser: false,
            roleNames: null);
    }

    public string SubjectId { get; }
    public string UserName { get; }
    public string DisplayName { get; }
    public string Email { get; }
    public bool IsAuthenticated { get; }
    public bool IsAdministrator => _isAdministrator.Value;
    public bool IsLimitedPreviewUser { get; }
    public IReadOnlyCollection<string> RoleNames => _roleNames.Value;

    /// <summary>
    /// The ids the role names resolve to
    /// (<see cref="Users.AccountIds.RoleIdsOf(System.Collections.Generic.IReadOnlyCollection{string})"/>),
    /// computed once per instance. Roles that do not resolve are absent.
    /// </summary>
    public IReadOnlyCollection<string> RoleIds
    {
        get
        {
            IReadOnlyCollection<string> cached = System.Threading.Volatile.Read(ref _roleIds);
            if (cached != null)
            {
                return cached;
            }

            // The ids are resolved against whichever directory AccountIds has installed at the
            // time of the first read. An empty result is not null, so it is cached as well.
            IReadOnlyCollection<string> resolved = AccountIds.RoleIdsOf(RoleNames);
            // Only the first result is kept. A thread that loses this race returns the ids it
            // resolved itself, while every later read gets the stored ones.
            System.Threading.Interlocked.CompareExchange(ref _roleIds, resolved, null);
            return resolved;
        }
    }
}
