using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The management API's word on whether a reader's headers may write, one
/// <see cref="UmbracoManagementGateway.GetCurrentUserAsync"/> read remembered per reader for
/// <see cref="Lifetime"/> so a burst of control-state preflights probes once. The word is
/// fail-open by design and that is safe exactly because Umbraco re-checks the same gate on the
/// real request — the record holds two different words apart:
/// <list type="bullet">
/// <item><description><b>Unknown</b> — an entry is absent: the read is in flight or the last
/// answer arrived UNREADABLE. <b>Read failures are never remembered</b>:
/// <see cref="UmbracoStoreReads.Run{T}"/>'s synchronous gate drives two preflights with one send
/// each, so caching an unreadable word would turn a momentary Management-API outage into a
/// fail-closed answer both preflights would serve while the outage lasts. A genuinely
/// unreadable reader (no shadow, no bearer) legacy-admits like a headerless one: the real write
/// meets Umbraco's 401 or trace-protection exactly as it did before pre-auth (the documented
/// interim behaviour), at one failed admin read per retry.</description></item>
/// <item><description><b>Known</b> — a user row whose effective admin flag admitted the reader
/// (<see cref="UmbracoCurrentUser.IsAdmin"/> unioned with the group permissions).</description></item>
/// </list>
/// The bearer reader is written by schema at mount resolve, so the first write on a fresh mount
/// never waits on a probe.
/// </summary>
internal sealed class UmbracoWriterRights
{
    /// <summary>
    /// Five minutes is how long a remembered word lasts. A permission change in Umbraco can take up
    /// to this long to show in the pre-wire refusal, while Umbraco's own check on the real request
    /// stays immediate.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>One word per distinct header shadow in the window, bounded like every auth-bearing map beside it.</summary>
    public const int Capacity = 1024;

    private readonly UmbracoReaderMap<UmbracoCurrentUser> _users;
    /// <summary>
    /// This counter only ever grows. Tests compare it before and after a burst of writes to prove
    /// the reads were memoized.
    /// </summary>
    private int _reads;

    public UmbracoWriterRights(TimeProvider? time = null) =>
        _users = new UmbracoReaderMap<UmbracoCurrentUser>(Lifetime, Capacity, time);

    /// <summary>Live <c>/user/current</c> reads issued (Forgets never rewind it) — the debug half: a burst of guarded writes must not re-issue one read each while the word is remembered, and read failures must never pin one.</summary>
    public int Reads => Volatile.Read(ref _reads);

    /// <summary>
    /// The reader's user row: a still-true remembered word first (reads never block on the
    /// network), then one live <c>/user/current</c> read whose admitting word is remembered —
    /// concurrent first guards for one reader issue one read between them. An unreadable answer
    /// (null, over the wire or as a stub for a write that will fail closed anyway) comes back
    /// admitting and unremembered, so the legacy-admitted writer re-reads at the next preflight.
    /// A transport/auth refusal (<see cref="UmbracoRefusedException"/>) is a thrown fact, not an
    /// answer: nothing is remembered (never pinned) and it propagates to the awaiting store op.
    /// </summary>
    public async Task<UmbracoCurrentUser> OfAsync(UmbracoReader reader, CancellationToken cancellationToken)
    {
        if (_users.TryGet(reader.Key, out var user))
        {
            return user;
        }

        // The count goes up before the await, so a read that then throws is still counted.
        Interlocked.Increment(ref _reads);
        var read = await reader.Gateways.Management.GetCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        // The answer is handed to the map, which decides whether to remember it. A thrown refusal
        // never reaches this line, so an exception is never remembered.
        _users.Keep(reader.Key, read);
        return read;
    }

    /// <summary>
    /// The synchronous twin for the control-state's synchronous gate (the updates reporter's
    /// precedent, <see cref="UmbracoStoreReads.Run{T}"/> the single-threaded gate it cannot ride):
    /// remembered word or one synchronous read (memoizing fast mounts satisfy it without I/O,
    /// inside <c>Run</c>'s isolated sync context — nothing awaits on the kit's main thread). A network
    /// <c>HttpClient</c> mount has no true sync transport by design and throws, so none is
    /// synthesized: <see cref="UmbracoStoreReads.Run{T}"/> clears the control-state's in-flight
    /// claim and the exception bubbles; the claim-time pin then legacy-admits the real interleaved
    /// writes (Umbraco still gates them). Concurrent first touches may read twice; the word is
    /// identical either way.
    /// </summary>
    public UmbracoCurrentUser Of(UmbracoReader reader) =>
        _users.TryGet(reader.Key, out var user)
            ? user
            : UmbracoStoreReads.Run(() => OfAsync(reader, CancellationToken.None));

    /// <summary>
    /// Whether one admitting word may change documents — the effective word the gateway already
    /// joined with the group permissions
    /// (<see cref="UmbracoCurrentUser.FallbackPermissions"/>): the <c>admin</c> account is the
    /// unverifiable-by-design station; every other account needs the Update permission's own
    /// key — property-value writes need their granular gate too, because the real save carries
    /// values and Umbraco's gate is the one that will say the word a non-admin can read in
    /// full. Umbraco re-checks on the real request, so this word only decides which refusal the
    /// person reads — "may not change" before the wire, or the real request's own answer.
    /// </summary>
    public static bool MayUpdate(UmbracoCurrentUser user) =>
        user.IsAdmin
        || (user.FallbackPermissions.Contains(UpdatePermission, StringComparer.Ordinal)
            && (user.FallbackPermissions.All(p => !p.StartsWith(PropertyValuePrefix, StringComparison.Ordinal))
                || user.FallbackPermissions.Contains(PropertyValueWritePermission, StringComparer.Ordinal)));

    /// <summary>Whether one admitting word holds one granular permission key — Umbraco re-checks on the real request (every word fails open to the real answer), so this decides only the honest refusal the caller words.</summary>
    public static bool May(UmbracoCurrentUser user, string permission) =>
        user.IsAdmin || user.FallbackPermissions.Contains(permission, StringComparer.Ordinal);

    public const string UpdatePermission = "Umb.Document.Update";
    public const string CreatePermission = "Umb.Document.Create";
    public const string DeletePermission = "Umb.Document.Delete";
    public const string MovePermission = "Umb.Document.Move";
    public const string DuplicatePermission = "Umb.Document.Duplicate";
    public const string SortPermission = "Umb.Document.Sort";
    /// <summary>
    /// Any key with this prefix marks the account as carrying granular property-value permissions.
    /// For such an account, MayUpdate also demands the Write key.
    /// </summary>
    public const string PropertyValuePrefix = "Umb.Document.PropertyValue.";

    /// <summary>
    /// The fallback key Umbraco's value-writing gates ALWAYS consult for a value write (save,
    /// publish, unpublish, revert, piloting, rollback), right beside the per-property
    /// <c>…​.PropertyValue.{alias}</c> grant — "Users with this permission will only have the
    /// ability to write new values for properties if they have been granted access through a
    /// property value permission." Admin only unless granted like any other key.
    /// </summary>
    public const string PropertyValueWritePermission = "Umb.Document.PropertyValue.Write";

    /// <summary>Remembers one reader's user row (the bearer reader is written this way at mount resolve).</summary>
    public void Keep(string readerKey, UmbracoCurrentUser user) => _users.Keep(readerKey, user);

    /// <summary>Forgets the readers' remembered words — a concurrent installed check fences the re-remember behind the marker exactly as its own enumerations do.</summary>
    public void Forget(Func<string, bool> readers) => _users.Forget(readers);
}
