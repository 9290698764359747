using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Reader;

// The models read so far, held per mount identity and credential for a limited lifetime.
public sealed class ContentfulModelCache
{
    ///<summary>How long a held model serves before the next read fetches it anew.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time;
    private readonly TimeSpan _lifetime;
    private readonly object _gate = new();
    /// <summary>
    /// The slot key is mount plus credential, so one mount read under two credentials holds two
    /// independent models.
    /// </summary>
    private readonly Dictionary<(ContentfulMountIdentity Mount, string CredentialIdentity), Held> _held = [];

    public ContentfulModelCache(TimeProvider? time = null, TimeSpan? lifetime = null)
    {
        this._time = time ?? TimeProvider.System;
        this._lifetime = lifetime ?? DefaultLifetime;
    }

    // The model a read needs, by mount identity: the cached model when one is held and its age is
    // within the lifespan -- a slot whose read is still in flight is joined, so concurrent first misses
    // drive one read -- else a fresh read, whose model becomes the held one. A read that failed leaves
    // nothing held. The slot key is the read's own key, so a mount under another credential
    // answers through another read.
    internal async Task<ContentfulModel> GetAsync(
        ContentfulReadCacheKey key, Func<Task<ContentfulModel>> read)
    {
        ArgumentNullException.ThrowIfNull(key, nameof(key));
        (ContentfulMountIdentity, string) slot = (key.Mount, key.CredentialIdentity);

        bool started = false;
        Held? held;
        lock (this._gate)
        {
            DateTimeOffset now = this._time.GetUtcNow();
            // An entry is replaced only once it has completed and aged out. An in-flight read is
            // always joined, however old its start time.
            if (!this._held.TryGetValue(slot, out held)
                || (held.Answer.Task.IsCompleted && now - held.ReadUtc >= this._lifetime))
            {
                // The read's age counts from when it started, not when it finished.
                // RunContinuationsAsynchronously keeps waiters from running inline on the thread
                // that completes the source.
                held = new Held(new TaskCompletionSource<ContentfulModel>(TaskCreationOptions.RunContinuationsAsynchronously), now);
                this._held[slot] = held;
                started = true;
            }
        }

        if (!started)
        {
            return await held!.Answer.Task.ConfigureAwait(false);
        }

        try
        {
            ContentfulModel model = await read().ConfigureAwait(false);
            held!.Answer.TrySetResult(model);
            return model;
        }
        catch (Exception exception)
        {
            // A failed read leaves nothing held -- unless the slot has since moved on.
            lock (this._gate)
            {
                // Forget, or a later read, may already have replaced this slot. Removing it then
                // would evict someone else's entry.
                if (this._held.TryGetValue(slot, out Held? current) && ReferenceEquals(current, held))
                {
                    this._held.Remove(slot);
                }
            }

            // The failure is passed to joined waiters after the slot is cleared, so a retry
            // started by one of them begins a fresh read.
            held!.Answer.TrySetException(exception);
            throw;
        }
    }

    // A model a caller already read is held as answered, unless the slot still holds a read in
    // flight or a model within its lifespan.
    internal void HoldIfAbsent(ContentfulReadCacheKey key, ContentfulModel model)
    {
        ArgumentNullException.ThrowIfNull(key, nameof(key));
        ArgumentNullException.ThrowIfNull(model, nameof(model));

        lock (this._gate)
        {
            (ContentfulMountIdentity, string) slot = (key.Mount, key.CredentialIdentity);
            DateTimeOffset now = this._time.GetUtcNow();
            // An expired completed entry is replaced. A live or in-flight one is kept, so a model
            // supplied from outside never overwrites a concurrent read.
            if (this._held.TryGetValue(slot, out Held? current)
                && (!current.Answer.Task.IsCompleted || now - current.ReadUtc < this._lifetime))
            {
                return;
            }

            // The age counts from the time of holding, not from the model's own ReadUtc.
            Held held = new(new TaskCompletionSource<ContentfulModel>(TaskCreationOptions.RunContinuationsAsynchronously), now);
            held.Answer.TrySetResult(model);
            this._held[slot] = held;
        }
    }

    ///<summary>Forgets the model held for a key; the next read goes to CMA as if the cache were empty.</summary>
    public void Forget(ContentfulReadCacheKey key)
    {
        ArgumentNullException.ThrowIfNull(key, nameof(key));

        lock (this._gate)
        {
            this._held.Remove((key.Mount, key.CredentialIdentity));
        }
    }

    ///<summary>Forgets every model held for a mount, under any credential.</summary>
    public void Forget(ContentfulMountIdentity mount)
    {
        ArgumentNullException.ThrowIfNull(mount, nameof(mount));

        lock (this._gate)
        {
            // The keys are copied into an array before removal, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach ((ContentfulMountIdentity, string) slot in this._held.Keys.Where(slot => slot.Item1.Equals(mount)).ToArray())
            {
                this._held.Remove(slot);
            }
        }
    }

    private sealed class Held
    {
        public Held(TaskCompletionSource<ContentfulModel> answer, DateTimeOffset readUtc)
        {
            this.Answer = answer;
            this.ReadUtc = readUtc;
        }

        public TaskCompletionSource<ContentfulModel> Answer { get; }

        public DateTimeOffset ReadUtc { get; }
    }
}
