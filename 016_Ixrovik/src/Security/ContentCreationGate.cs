using System;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Security;

/// <summary>
/// Visibility invariant for page/folder creation on one store.
///
/// The subject must be able to read the parent and create under it. A parent the subject
/// cannot see admits nothing, and the host then refuses the act rather than trusting its UI
/// to have hidden it.
/// </summary>
public static class ContentCreationGate
{
    /// <summary>The single host-wide refusal wording, shared by every act and surface.</summary>
    public const string Refusal = "This subject may not create content here.";

    /// <summary>May <paramref name="access"/> create content of the requested type under this parent?</summary>
    public static bool Admits(IContentAccess access, ContentCreation request)
    {
        // A null request throws here, before any access check; a null access is left to
        // AdmitsUnder, which throws for it.
        if (request == null) throw new ArgumentNullException(nameof(request));
        return AdmitsUnder(access, request.Parent, request.TypeKey);
    }

    /// <summary>
    /// Branch creation carries no content type of its own, so the parent is gated without one.
    /// </summary>
    public static bool Admits(IContentAccess access, ContentBranchCreation request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Passing a null type key asks the access rules about the parent alone, with no content
        // type to narrow the check.
        return AdmitsUnder(access, request.Parent, null);
    }

    /// <summary>Copy or move is a create at the destination; the source must also be readable.</summary>
    public static bool Admits(IContentAccess access, ContentCopy request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (access == null) throw new ArgumentNullException(nameof(access));
        // The source is checked first, so an unreadable source refuses the act without the
        // destination ever being asked.
        return access.MayRead(request.Source, null)
            && AdmitsUnder(access, request.Parent, null);
    }

    /// <summary>
    /// The shared gate behind every overload: both read and create must hold on the parent, and a
    /// null access or parent throws rather than answering no.
    /// </summary>
    public static bool AdmitsUnder(
        IContentAccess access,
        ContentRef parent,
        string typeKey)
    {
        if (access == null) throw new ArgumentNullException(nameof(access));
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        // Read is asked before create, so a parent the subject cannot see refuses even where a
        // create grant exists.
        return access.MayRead(parent, null) && access.MayCreate(parent, typeKey, null);
    }
}
