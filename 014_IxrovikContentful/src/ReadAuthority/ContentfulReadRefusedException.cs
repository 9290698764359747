namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The read session could not be proven active, so the read is refused; the status says why.
/// </summary>
public sealed class ContentfulReadRefusedException : Exception
{
    public ContentfulReadRefusedException(ContentfulReadSessionStatus status)
        : base($"The Contentful read session is not authorized ({status}).")
    {
        Status = status;
    }

    public ContentfulReadSessionStatus Status { get; }
}
