using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.DynamicRenderings;

/// <summary>
/// Runs an author's code with the caller's entitlement still in effect.
/// </summary>
/// <remarks>
/// The caller's security context travels in the ambient client; <see cref="Enter"/>
/// scopes it to the caller until the returned scope is disposed.
/// </remarks>
public sealed class DynamicRenderingCaller(Func<IDisposable> enter)
{
    /// <summary>
    /// Checked when the caller is built, so Enter never fails for want of a delegate.
    /// </summary>
    private readonly Func<IDisposable> _enter = enter ?? throw new ArgumentNullException(nameof(enter));

    /// <summary>
    /// Scopes the ambient client to the caller until the returned scope is disposed.
    /// </summary>
    public IDisposable Enter() => _enter();
}

/// <summary>
/// Which tenant a dynamic rendering belongs to, and whether it is a sandbox.
/// </summary>
public sealed class DynamicRenderingTenant(string key, bool isSandbox, string? owner = null)
{
    /// <summary>The tenant key the store it was read from was registered under.</summary>
    public string Key { get; } = string.IsNullOrWhiteSpace(key) ? throw new ArgumentException("A tenant key is required.", nameof(key)) : key;

    /// <summary>True where the tenant is a sandbox.</summary>
    public bool IsSandbox { get; } = isSandbox;

    /// <summary>The sandbox's owner; null where the tenant is not a sandbox or names none.</summary>
    public string? Owner { get; } = isSandbox && !string.IsNullOrWhiteSpace(owner) ? owner : null;
}

/// <summary>
/// Reviewed-code state of a rendering.
/// </summary>
public sealed class DynamicRenderingApproval
{
    /// <summary>
    /// Stays true when the code changes after approval; ChangedSinceApproval carries that instead.
    /// </summary>
    public bool Approved { get; set; }

    /// <summary>True where an approval exists but the hash of the current code or fields no longer matches it.</summary>
    public bool ChangedSinceApproval { get; set; }

    /// <summary>The approval was standing in for a sandbox tenant rather than for a person.</summary>
    public bool Sandbox { get; set; }

    public string? ApprovedBy { get; set; }

    public DateTime? ApprovedAt { get; set; }

    /// <summary>The hash of the current code and fields.</summary>
    public string CurrentHash { get; set; } = string.Empty;
}

/// <summary>
/// A presentation component, as the editor needs it to put one back together.
/// </summary>
/// <remarks>
/// Reading a rendering and rebuilding a rendering are two halves of one conversation,
/// and they have to agree on what state carries — otherwise a component reads, its
/// code is edited, and every other field on it is gone the moment it is saved.
/// </remarks>
public sealed class DynamicRenderingState(ContentRef rendering, string? name, string? kind, string? path, bool hasClientCode, DynamicRenderingApproval approval)
{
    /// <summary>
    /// A rendering is required; Id is read from it, so the two can never disagree.
    /// </summary>
    public ContentRef Rendering { get; } = rendering ?? throw new ArgumentNullException(nameof(rendering));

    /// <summary>Carries the definition's own identity rather than a second copy of it.</summary>
    public Guid Id => Rendering.ItemId;

    public string Name { get; } = name ?? string.Empty;

    /// <summary>
    /// A missing kind reads as "component", the same default the other rendering types use.
    /// </summary>
    public string Kind { get; } = kind ?? "component";

    /// <summary>The path at which it was read.</summary>
    public string Path { get; } = path ?? string.Empty;

    /// <summary>The definition carries client code.</summary>
    public bool HasClientCode { get; } = hasClientCode;

    /// <summary>
    /// Required, so a rebuilt rendering always carries its approval state forward.
    /// </summary>
    public DynamicRenderingApproval Approval { get; } = approval ?? throw new ArgumentNullException(nameof(approval));
}

/// <summary>
/// A rendering's state together with its code and its client half.
/// </summary>
public sealed class DynamicRenderingSource(DynamicRenderingState state, string code, string? clientCode)
{
    public DynamicRenderingState State { get; } = state ?? throw new ArgumentNullException(nameof(state));

    /// <summary>
    /// Missing code reads as empty, whereas ClientCode keeps null so that "none" is not taken for
    /// "blank".
    /// </summary>
    public string Code { get; } = code ?? string.Empty;

    /// <summary>Null where the definition carries none; the editor must then not blank it.</summary>
    public string? ClientCode { get; } = clientCode;
}

/// <summary>
/// The outcome of one approval.
/// </summary>
public sealed class DynamicRenderingApprovalOutcome
{
    /// <summary>The HTTP status a route built above Core returns unchanged.</summary>
    public int Status { get; set; } = 200;

    public bool Ok { get; set; }

    public string? Refusal { get; set; }

    public DynamicRenderingState? State { get; set; }
}

/// <summary>
/// Where a rendering preview is placed.
/// </summary>
public sealed class DynamicRenderingPreviewTarget
{
    public string? Subject { get; set; }

    public string? HostName { get; set; }

    public string? Refusal { get; set; }

    public static DynamicRenderingPreviewTarget Refused(string refusal) => new() { Refusal = refusal };
}

/// <summary>
/// One declared field of a presentation component, in author terms.
/// </summary>
public sealed class DynamicRenderingField
{
    public string Name { get; set; } = null!;

    public string Type { get; set; } = null!;

    /// <summary>The field's source, if any.</summary>
    public string? Source { get; set; }

    public bool Shared { get; set; }
}

/// <summary>
/// One declared placeholder of a presentation component and what it accepts.
/// </summary>
public sealed class DynamicRenderingPlaceholder
{
    public string Key { get; set; } = null!;

    /// <summary>Component names the placeholder accepts.</summary>
    public List<string>? Allow { get; set; }
}

/// <summary>
/// One diagnostic from a build, code side and field side alike.
/// </summary>
public sealed class DynamicRenderingDiagnostic
{
    public string Severity { get; set; } = null!;

    public string? Message { get; set; }

    public string? File { get; set; }

    public int? Line { get; set; }

    public int? Column { get; set; }
}

/// <summary>
/// What creating one rendering asks of an extension project.
/// </summary>
public sealed class DynamicRenderingCreateRequest
{
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    /// <summary><c>component</c> or <c>inline</c>.</summary>
    public string Kind { get; set; } = null!;

    /// <summary>The rendering's source.</summary>
    public string? Code { get; set; }

    /// <summary>Client script source.</summary>
    public string? ClientCode { get; set; }

    /// <summary>Fields declared explicitly.</summary>
    public List<DynamicRenderingField>? Fields { get; set; }

    public List<DynamicRenderingPlaceholder>? Placeholders { get; set; }

    /// <summary>Placeholder keys at which to add the new rendering.</summary>
    public List<string>? InsertInto { get; set; }
}

/// <summary>
/// The outcome of one create.
/// </summary>
public sealed class DynamicRenderingCreateOutcome
{
    /// <summary>Where refused, why.</summary>
    public string? Refusal { get; set; }

    public ContentRef? Rendering { get; set; }

    public string? RenderingPath { get; set; }

    public ContentRef? ComponentType { get; set; }

    public string? ComponentTypePath { get; set; }

    /// <summary><c>component</c> or <c>inline</c>.</summary>
    public string Kind { get; set; } = "component";

    public bool BuildOk { get; set; }

    public List<DynamicRenderingDiagnostic> Diagnostics { get; set; } = new();

    public List<string> Notes { get; set; } = new();

    /// <summary>Revisions the author must publish before a rendering host sees them.</summary>
    public List<ContentRef> NeedsPublish { get; set; } = new();

    /// <summary>The hash to present on the next update.</summary>
    public string? ContentHash { get; set; }

    /// <summary>The rendering's approval state.</summary>
    public DynamicRenderingApproval Approval { get; set; } = null!;

    /// <summary>
    /// Builds an outcome holding only its refusal; Approval is left null here.
    /// </summary>
    public static DynamicRenderingCreateOutcome Refused(string refusal) => new() { Refusal = refusal };
}

/// <summary>
/// What updating one rendering asks of an extension project.
/// </summary>
public sealed class DynamicRenderingUpdateRequest
{
    /// <summary>Source; where absent the code already on the rendering is kept.</summary>
    public string? Code { get; set; }

    /// <summary>Client script source.</summary>
    public string? ClientCode { get; set; }

    /// <summary>Fields to declare or redeclare.</summary>
    public List<DynamicRenderingField>? AddFields { get; set; }

    /// <summary>Fields to remove, by name.</summary>
    public List<string>? RemoveFields { get; set; }

    /// <summary>The hash the update expects the rendering to have.</summary>
    public string? ExpectedContentHash { get; set; }

    /// <summary>Where true, nothing is written.</summary>
    public bool DryRun { get; set; }
}

/// <summary>
/// The outcome of one update.
/// </summary>
public sealed class DynamicRenderingUpdateOutcome
{
    public string? Refusal { get; set; }

    public ContentRef? Rendering { get; set; }

    public bool Saved { get; set; }

    public bool BuildOk { get; set; }

    public List<DynamicRenderingDiagnostic> Diagnostics { get; set; } = new();

    public List<string> Changes { get; set; } = new();

    /// <summary>The hash to present on the next update.</summary>
    public string? ContentHash { get; set; }

    public DynamicRenderingApproval Approval { get; set; } = null!;

    /// <summary>Whether a stored client script was left untouched because this rendering's code side does not support one.</summary>
    public bool ClientCodeNotSupported { get; set; }

    /// <summary>
    /// As with create, a refused outcome carries only its refusal and leaves Approval null.
    /// </summary>
    public static DynamicRenderingUpdateOutcome Refused(string refusal) => new() { Refusal = refusal };
}

/// <summary>
/// One field, exactly as the author must supply it.
/// </summary>
public sealed class DynamicRenderingFieldDescription
{
    public string Name { get; set; } = null!;

    /// <summary>The declared type name.</summary>
    public string Type { get; set; } = null!;

    public string? Source { get; set; }

    public bool Shared { get; set; }
}

/// <summary>
/// What an author can read back about one rendering: its code, its field contract and its
/// approval.
/// </summary>
public sealed class DynamicRenderingDetail
{
    public ContentRef Rendering { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Path { get; set; } = null!;

    public string? TenantKey { get; set; }

    /// <summary><c>component</c> or <c>inline</c>.</summary>
    public string Kind { get; set; } = "component";

    public ContentRef? ComponentType { get; set; }

    public List<DynamicRenderingFieldDescription> Fields { get; set; } = new();

    /// <summary>The rendering's source.</summary>
    public string Code { get; set; } = string.Empty;

    public string? ClientCode { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    public DynamicRenderingApproval Approval { get; set; } = null!;
}

/// <summary>
/// One rendering, without its source.
/// </summary>
public sealed class DynamicRenderingListEntry
{
    public ContentRef Rendering { get; set; } = null!;

    public string? Name { get; set; }

    /// <summary><c>component</c> or <c>inline</c>.</summary>
    public string Kind { get; set; } = "component";

    public ContentRef? ComponentType { get; set; }

    public bool HasClientCode { get; set; }

    public bool Approved { get; set; }

    public bool ChangedSinceApproval { get; set; }
}

/// <summary>
/// Every rendering one store holds.
/// </summary>
public sealed class DynamicRenderingListing
{
    public DynamicRenderingTenant Tenant { get; set; } = null!;

    public List<DynamicRenderingListEntry> Renderings { get; set; } = new();
}
