using System.Globalization;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// Щелчок по мосту: что именно уходило к Юмбрако и что ответил он.
/// </summary>
public sealed record UmbracoCall(UmbracoApi Api, string Method, string PathAndQuery, int? Status, UmbracoCredentialKind Credential, UmbracoRefusalKind? Refusal)
{
    /// <summary>Глагол и путь.</summary>
    public string Line => $"{Method} {PathAndQuery}";

    /// <summary>
    /// Status is null when no HTTP answer arrived, shown as "no answer". The refusal kind appears
    /// in parentheses only when there is one.
    /// </summary>
    public override string ToString() => $"{Line} -> {Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"}{(Refusal is { } kind ? $" ({kind})" : "")} [{Credential}]";
}

/// <summary>
/// Holds calls in memory, or hands each one to an observer. It never does both.
/// </summary>
public sealed class UmbracoCallJournal
{
    private readonly Action<UmbracoCall>? _observer;
    private readonly object _gate = new();
    private readonly List<UmbracoCall> _calls = [];

    public UmbracoCallJournal()
    {
    }

    /// <summary>
    /// Журнал вне самого клиента: клиент пишет в <paramref name="observer"/> и ничего не копит.
    /// </summary>
    public UmbracoCallJournal(Action<UmbracoCall> observer) => _observer = observer ?? throw new ArgumentNullException(nameof(observer));

    public IReadOnlyList<UmbracoCall> Calls
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep recording.
            lock (_gate) return [.. _calls];
        }
    }

    public IReadOnlyList<string> Lines(UmbracoApi? api = null) => [.. Calls.Where(c => api is not { } a || c.Api == a).Select(c => c.Line)];

    public void Clear()
    {
        lock (_gate) _calls.Clear();
    }

    internal void Record(UmbracoCall call)
    {
        // With an observer set, nothing is stored, so Calls stays empty and Clear has nothing to
        // clear.
        if (_observer is not null)
        {
            _observer(call);
            return;
        }
        lock (_gate) _calls.Add(call);
    }
}
