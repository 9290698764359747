/*
 * Wraps a settings document store and its units of work so that each successful document write is
 * announced through an ISettingsChangePublisher. Writes made without a unit of work are published
 * right after the inner store call returns, one change per call. Writes made inside a unit of work
 * are recorded on a PublishingSettingsUnitOfWork and published as one sorted batch after the inner
 * commit succeeds. Rollback or disposal drops them instead. Publisher exceptions go to the
 * optional error sink and never reach the caller. The store's unit-of-work overloads need units
 * opened by PublishingSettingsUnitOfWorkFactory.
 */
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using Ixrovik.Settings;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// Names one changed document by area and id only; it carries no content or kind of change, so
/// inserts, updates and deletes look the same to a publisher.
/// </summary>
public sealed class SettingsDocumentChange
{
    public string Area { get; set; } = string.Empty;
    public Guid Id { get; set; }
}

/// <summary>
/// Publisher whose two methods do nothing, for setups where changes need no announcement.
/// </summary>
public sealed class NullSettingsChangePublisher : ISettingsChangePublisher
{
    public void Publish(IReadOnlyList<SettingsDocumentChange> changes)
    {
    }

    public void PublishBulk(IReadOnlyCollection<string> areas)
    {
    }
}

/// <summary>
/// Wraps another factory so each unit of work it opens records changes for publication; the same
/// publisher and error sink are handed to every unit opened.
/// </summary>
public sealed class PublishingSettingsUnitOfWorkFactory : ISettingsUnitOfWorkFactory
{
    private readonly ISettingsUnitOfWorkFactory _inner;
    private readonly ISettingsChangePublisher _publisher;
    private readonly ISettingsChangePublicationErrorSink? _errors;

    public PublishingSettingsUnitOfWorkFactory(ISettingsUnitOfWorkFactory inner, ISettingsChangePublisher publisher, ISettingsChangePublicationErrorSink? errors = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        _errors = errors;
    }

    public bool IsConfigured => _inner.IsConfigured;

    public ISettingsUnitOfWork Open()
    {
        return new PublishingSettingsUnitOfWork(_inner.Open(), _publisher, _errors);
    }
}

internal sealed class PublishingSettingsUnitOfWork : ISettingsUnitOfWork, ISqlSettingsUnitOfWorkAccessor
{
    private readonly ISettingsUnitOfWork _inner;
    private readonly ISettingsChangePublisher _publisher;
    private readonly ISettingsChangePublicationErrorSink? _errors;
    private bool _disposed;
    /// <summary>
    /// Pending changes keyed case-insensitively by area, a slash and the hyphenated id, so a
    /// document written twice in one unit is published once; for "Users" then "users" with the same
    /// id, the key stays as first added but the stored value, and so the published Area, is
    /// "users".
    /// </summary>
    private readonly Dictionary<string, SettingsDocumentChange> _changes = new Dictionary<string, SettingsDocumentChange>(StringComparer.OrdinalIgnoreCase);

    public PublishingSettingsUnitOfWork(ISettingsUnitOfWork inner, ISettingsChangePublisher publisher, ISettingsChangePublicationErrorSink? errors)
    {
        _inner = inner;
        _publisher = publisher;
        _errors = errors;
    }

    /// <summary>
    /// Returns the wrapped unit of work as SqlSettingsUnitOfWork via
    /// SettingsUnitOfWorkAccess.RequireSql, so SQL code can reach its connection through this
    /// wrapper.
    /// </summary>
    public SqlSettingsUnitOfWork SqlUnitOfWork => SettingsUnitOfWorkAccess.RequireSql(_inner, "unitOfWork");

    public bool HasActiveTransaction => _inner.HasActiveTransaction;

    public void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        _inner.BeginTransaction(isolationLevel);
    }

    public void Register(string area, Guid id)
    {
        // While TypedWriteScope is active nothing is recorded, so that write is never published by
        // Commit.
        if (TypedWriteScope.IsActive)
        {
            return;
        }

        _changes[area + "/" + id.ToString("D")] = new SettingsDocumentChange
        {
            Area = area,
            Id = id
        };
    }

    public void Commit()
    {
        // The inner commit runs first; if it throws, nothing is published and the recorded changes
        // stay in the dictionary.
        _inner.Commit();
        // Sorted ordinally by area, then by id, so publishers see a fixed order; for areas "b" and
        // "A", "A" comes first because uppercase letters sort before lowercase ones.
        List<SettingsDocumentChange> changes = _changes.Values
            .OrderBy(static value => value.Area, StringComparer.Ordinal)
            .ThenBy(static value => value.Id)
            .ToList();
        // Cleared before publishing, so a publisher failure cannot carry these changes into a
        // later commit on the same unit.
        _changes.Clear();
        if (changes.Count == 0)
        {
            return;
        }

        // The data is already committed, so a publisher failure is only reported to the sink; an
        // exception from the sink itself is swallowed and Commit still returns normally.
        try
        {
            _publisher.Publish(changes);
        }
        catch (Exception ex)
        {
            try
            {
                _errors?.Report(ex);
            }
            catch
            {
            }
        }
    }

    public void Rollback()
    {
        // Recorded changes are dropped once the inner rollback returns, because those writes no
        // longer exist.
        _inner.Rollback();
        _changes.Clear();
    }

    /// <summary>
    /// A second call does nothing; pending changes are discarded without being published before the
    /// inner unit is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _changes.Clear();
        _inner.Dispose();
    }
}

/// <summary>
/// Store wrapper: reads pass straight through, and writes publish at once or record into the given
/// unit of work, depending on the overload.
/// </summary>
public sealed class PublishingSettingsDocumentStore : ISettingsDocumentStore
{
    private readonly ISettingsDocumentStore _inner;
    private readonly ISettingsChangePublisher _publisher;
    private readonly ISettingsChangePublicationErrorSink? _errors;

    public PublishingSettingsDocumentStore(ISettingsDocumentStore inner, ISettingsChangePublisher publisher, ISettingsChangePublicationErrorSink? errors = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        _errors = errors;
    }

    public bool IsConfigured => _inner.IsConfigured;
    public SettingsDocument? Get(string area, Guid id) => _inner.Get(area, id);
    public SettingsDocument? Get(ISettingsUnitOfWork unitOfWork, string area, Guid id) => _inner.Get(unitOfWork, area, id);
    public IReadOnlyList<SettingsDocument> GetArea(string area) => _inner.GetArea(area);
    public IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area) => _inner.GetArea(unitOfWork, area);

    /// <summary>
    /// A Try method announces only when the inner call returns true; a revision mismatch that
    /// returns false publishes nothing.
    /// </summary>
    public bool TryInsert(string area, Guid id, string json)
    {
        bool changed = _inner.TryInsert(area, id, json);
        if (changed)
        {
            Publish(area, id);
        }

        return changed;
    }

    /// <summary>
    /// Unit-of-work overloads record the change for publication at commit rather than publishing it
    /// now.
    /// </summary>
    public bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json)
    {
        bool changed = _inner.TryInsert(unitOfWork, area, id, json);
        if (changed)
        {
            Register(unitOfWork, area, id);
        }

        return changed;
    }

    public bool TryUpdateWithRevision(string area, Guid id, string json, int expectedRevision)
    {
        bool changed = _inner.TryUpdateWithRevision(area, id, json, expectedRevision);
        if (changed)
        {
            Publish(area, id);
        }

        return changed;
    }

    public bool TryUpdateWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json, int expectedRevision)
    {
        bool changed = _inner.TryUpdateWithRevision(unitOfWork, area, id, json, expectedRevision);
        if (changed)
        {
            Register(unitOfWork, area, id);
        }

        return changed;
    }

    public bool TryDeleteWithRevision(string area, Guid id, int expectedRevision)
    {
        bool changed = _inner.TryDeleteWithRevision(area, id, expectedRevision);
        if (changed)
        {
            Publish(area, id);
        }

        return changed;
    }

    public bool TryDeleteWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, int expectedRevision)
    {
        bool changed = _inner.TryDeleteWithRevision(unitOfWork, area, id, expectedRevision);
        if (changed)
        {
            Register(unitOfWork, area, id);
        }

        return changed;
    }

    /// <summary>
    /// Upsert and Delete report no outcome, so they publish after every inner call that returns
    /// without throwing.
    /// </summary>
    public void Upsert(string area, Guid id, string json)
    {
        _inner.Upsert(area, id, json);
        Publish(area, id);
    }

    public void Upsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json)
    {
        _inner.Upsert(unitOfWork, area, id, json);
        Register(unitOfWork, area, id);
    }

    public void Delete(string area, Guid id)
    {
        _inner.Delete(area, id);
        Publish(area, id);
    }

    public void Delete(ISettingsUnitOfWork unitOfWork, string area, Guid id)
    {
        _inner.Delete(unitOfWork, area, id);
        Register(unitOfWork, area, id);
    }

    /// <summary>
    /// Runs after the inner write, so a unit of work not opened by
    /// PublishingSettingsUnitOfWorkFactory still gets the write but the caller gets
    /// InvalidOperationException and no change is recorded.
    /// </summary>
    private static void Register(ISettingsUnitOfWork unitOfWork, string area, Guid id)
    {
        if (unitOfWork is PublishingSettingsUnitOfWork publishing)
        {
            publishing.Register(area, id);
            return;
        }

        throw new InvalidOperationException("A publishing document mutation requires PublishingSettingsUnitOfWorkFactory.");
    }

    /// <summary>
    /// Publishes one change at once, skipped while TypedWriteScope is active; failures go to the
    /// sink as in Commit.
    /// </summary>
    private void Publish(string area, Guid id)
    {
        if (TypedWriteScope.IsActive)
        {
            return;
        }

        try
        {
            _publisher.Publish(new[] { new SettingsDocumentChange { Area = area, Id = id } });
        }
        catch (Exception ex)
        {
            try
            {
                _errors?.Report(ex);
            }
            catch
            {
            }
        }
    }
}
