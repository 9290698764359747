using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// What a write was checked against: the resource, the version it was fenced at and the fields it
/// held then. It stands for the calls made while it is open (on this flow of execution), so the
/// recorder can tell what a write changed; disposing it closes it.
/// </summary>
internal sealed class ContentfulWriteBase : IDisposable
{
    private static readonly AsyncLocal<ContentfulWriteBase?> Open = new();

    private readonly ContentfulWriteBase? _outer;
    private readonly string _id;
    private readonly int _version;
    private readonly JsonObject _fields;

    private ContentfulWriteBase(string id, int version, JsonObject fields, ContentfulWriteBase? outer)
    {
        _id = id;
        _version = version;
        _fields = fields;
        _outer = outer;
    }

    /// <summary>Opens the base of a write to <paramref name="id"/> fenced at <paramref name="version"/>.</summary>
    public static ContentfulWriteBase For(string id, int version, JsonObject fields)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(fields);
        // A copy, so later edits of the caller's fields do not move the base.
        var opened = new ContentfulWriteBase(id, version, (JsonObject)fields.DeepClone(), Open.Value);
        Open.Value = opened;
        return opened;
    }

    /// <summary>
    /// The fields an open base holds for this resource at this version; null when no open base
    /// asserts them.
    /// </summary>
    public static JsonObject? Of(string id, int version)
    {
        for (var open = Open.Value; open is not null; open = open._outer)
        {
            if (open._version == version && string.Equals(open._id, id, StringComparison.Ordinal))
            {
                return open._fields;
            }
        }
        return null;
    }

    public void Dispose()
    {
        if (ReferenceEquals(Open.Value, this))
        {
            Open.Value = _outer;
        }
    }
}
