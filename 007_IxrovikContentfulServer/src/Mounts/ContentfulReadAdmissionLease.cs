using System.Diagnostics.CodeAnalysis;
using Ixrovik.Content;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// The admission of a Contentful read to a mount's serving generation: refused before anything
/// reaches Contentful while no published generation can serve it.
/// </summary>
internal static class ContentfulReadAdmissionLease
{
    /// <summary>Refuses the read: the mount has no generation ready to serve it now.</summary>
    [DoesNotReturn]
    public static void ThrowPreemptive() => throw new ContentOperationRefusedException(
        ContentOperationRefusalReason.ProviderUnsupported,
        "The Contentful space is not ready to serve reads on this node right now. Try again in a moment.");
}
