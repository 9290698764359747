using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Connection refusals specific to this integration. Every error that starts with <c>"not-magnolia"</c> is
/// reduced to the generic wrong-system refusal at the wire (ADR 4) – the closet carve-out supplies the
/// prefix, so the word Magnolia never leaves the server.
/// </summary>
public static class MagnoliaConnectionRefusals
{
    /// <summary>The connected system is not a Magnolia instance this integration knows.</summary>
    public const string NotMagnolia = "not-magnolia";

    /// <summary>The person account exists but lacks the role this integration needs.</summary>
    public const string PersonRoleMissing = "person-role-missing";

    /// <summary>The evidence store is not protected.</summary>
    public const string EvidenceUnprotected = "evidence-unprotected";
}

/// <summary>What resource outline item a node is (JCR/Magnolia node type names).</summary>
internal enum MagnoliaNodeKind { Page, Component, Area, Asset, Folder, Entry, Owned, Part }
