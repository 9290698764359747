using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <summary>A composition area's anchor: the path of the container or template that holds it and the name
/// of the area itself.</summary>
public sealed record CompositionArea(
    string Owner,
    string Name);

/// <summary>The one unit of editing a Magnolia client commits: add a component from a template into an
/// area, move a contribution between slots, remove contributions as one change, or paste already-written
/// nodes — the four operations are a closed set, named by <see cref="Op"/>.</summary>
/// <remarks>One page per step. <see cref="Expect"/> is the optimistic-concurrency precondition, a list of
/// expected heads.</remarks>
public sealed record CompositionStepRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Page,
    string Op,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CompositionArea? Area,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Template,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Position,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Uuid,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Uuids,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Sources,
    IReadOnlyList<string> Expect)
{
    /// <summary>Add a component of a template to an area, at a position.</summary>
    public const string AddOp = "add";

    /// <summary>Move a contribution between slots.</summary>
    public const string MoveOp = "move";

    /// <summary>Remove contributions.</summary>
    public const string RemoveOp = "remove";

    /// <summary>Paste already-written nodes into an area, at a position.</summary>
    public const string PasteOp = "paste";

    /// <summary>Request an add.</summary>
    /// <param name="position">The insertion index in the area's list.</param>
    public static CompositionStepRequest Add(
        string workspace,
        string page,
        CompositionArea area,
        string template,
        int position,
        string expect) =>
        new(
            workspace,
            page,
            AddOp,
            area,
            template,
            position,
            Uuid: null,
            Uuids: null,
            Sources: null,
            [expect]);

    /// <summary>Request a move, naming the contribution and its destination slot.</summary>
    /// <param name="position">The index in the destination slot's list.</param>
    public static CompositionStepRequest Move(
        string workspace,
        string page,
        string component,
        CompositionArea area,
        int position,
        string expect) =>
        new(workspace, page, MoveOp, area, Template: null, position, component, Uuids: null, Sources: null, [expect]);

    /// <summary>Request a removal.</summary>
    public static CompositionStepRequest Remove(
        string workspace,
        string page,
        IReadOnlyList<string> components,
        IReadOnlyList<string> expect) =>
        new(workspace, page, RemoveOp, Area: null, Template: null, Position: null, Uuid: null, components, null, expect);

    /// <summary>Request a paste of the given source nodes.</summary>
    /// <param name="position">The insertion index in the area's list.</param>
    public static CompositionStepRequest Paste(
        string workspace,
        string page,
        CompositionArea area,
        int position,
        IReadOnlyList<string> sources,
        string expect) =>
        new(
            workspace,
            page,
            PasteOp,
            area,
            Template: null,
            position,
            Uuid: null,
            Uuids: null,
            sources,
            [expect]);
}
