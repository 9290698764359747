namespace Ixrovik.Magnolia.Protocol.Canonical;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One node of a canonical tree.
/// </summary>
/// <remarks>
/// <para>
/// A materialised node: its name, its identity, its primary type and added types, its mixin
/// memberships, its properties, and its children. Children are <em>materialised entities</em>,
/// not references: the materialiser reads one subtree in one session, so a node and all its
/// descendants arrive together. See protocol/CANONICAL.md.
/// </para>
/// <para>
/// <paramref name="Frozen"/> marks a node as the <c>nt:frozenNode</c> counterpart of a
/// versionable node. Such a node carries its recorded share's primary type and identity in
/// the <c>jcr:frozenPrimaryType</c> and <c>jcr:frozenUuid</c> properties, and its recorded
/// share's mixin memberships in the multi-valued <c>jcr:frozenMixinTypes</c> property; a
/// canonicaliser that read the frozen node's own <c>Type</c>, <c>Id</c> and <c>Mixins</c>
/// members would capture the <c>nt:frozenNode</c> definition and the frozen node's own
/// content identity rather than the recorded share's. <see cref="Identifier"/>,
/// <see cref="PrimaryType"/> and <see cref="MixinTypes"/> below are the accessors that
/// dispatch on the flag, so that a caller navigating a frozen node reads the recorded
/// share's own identity and memberships through one seam rather than checking the flag
/// itself.
/// </para>
/// </remarks>
/// <param name="Name">The node's name, the root's empty string.</param>
/// <param name="Id">The node's identifier, or <c>null</c> for the root.</param>
/// <param name="Type">The primary node type, or <c>null</c> if it cannot be named.</param>
/// <param name="Types">The additional node types (mixins), resolved.</param>
/// <param name="Mixins">The mixin node types the node declares membership of, resolved.</param>
/// <param name="Properties">The properties, in lexicographic order of name.</param>
/// <param name="Children">The child nodes, in lexicographic order of name.</param>
/// <param name="Frozen"><c>true</c> for a node of type <c>nt:frozenNode</c>.</param>
public sealed record CanonicalNode(
    string Name,
    string? Id,
    string? Type,
    IReadOnlyList<string> Types,
    IReadOnlyList<string> Mixins,
    IReadOnlyList<CanonicalProperty> Properties,
    IReadOnlyList<CanonicalNode> Children,
    bool Frozen = false)
{
    /// <summary>
    /// Gets this node's identity: its own <see cref="Id"/> for an ordinary node, or the
    /// recorded share's identifier, from its <c>jcr:frozenUuid</c> property, for a frozen
    /// node.
    /// </summary>
    /// <returns>The node's identity, or the empty string where none was materialised.</returns>
    public string Identifier => this.Frozen ? this.Single("jcr:frozenUuid") ?? "" : this.Id ?? "";

    /// <summary>
    /// Gets this node's primary type: its own <see cref="Type"/> for an ordinary node, or
    /// the recorded share's primary type, from its <c>jcr:frozenPrimaryType</c> property,
    /// for a frozen node.
    /// </summary>
    public string PrimaryType => this.Frozen ? this.Single("jcr:frozenPrimaryType") ?? "" : this.Type ?? "";

    /// <summary>
    /// Gets this node's explicitly-assigned mixin memberships: its own <see cref="Mixins"/>
    /// for an ordinary node, or the recorded share's, from its multi-valued
    /// <c>jcr:frozenMixinTypes</c> property, for a frozen node. The <c>IReadOnlyList&lt;string&gt;</c>
    /// counterpart of <see cref="Identifier"/> and <see cref="PrimaryType"/>, exposing the
    /// recorded share's mixin memberships through the same seam so a caller checking which
    /// mixins a versioned content node carries reads the share's own memberships rather than
    /// the frozen node's own.
    /// </summary>
    public IReadOnlyList<string> MixinTypes
    {
        get
        {
            // Ordinary nodes return the Mixins list itself, not a copy, so a caller sees exactly
            // what the record was built with.
            if (!this.Frozen)
            {
                return this.Mixins;
            }

            // A frozen node's own Mixins would name its own memberships, not the recorded share's,
            // so the list is rebuilt from jcr:frozenMixinTypes. A missing property yields an empty
            // list rather than null; if the name repeats, only the first match counts.
            CanonicalProperty? values = this.Properties.FirstOrDefault(p => p.Name == "jcr:frozenMixinTypes");
            // A value with null Text, as a metadata-or-null value would have, becomes the empty
            // string, so the list keeps its length and order. Two values ["mix:a", null] yield
            // ["mix:a", ""].
            return values?.Values.Select(v => v.Text ?? "").ToArray() ?? [];
        }
    }

    private string? Single(string name)
    {
        // Properties are looked up by exact, case-sensitive name. On duplicate names the first in
        // list order wins.
        CanonicalProperty? property = this.Properties.FirstOrDefault(p => p.Name == name);
        // Only the first value is read, so a multi-valued property collapses to its first entry.
        // An empty value list or null Text gives null, which the callers turn into the empty
        // string.
        return property?.Values.FirstOrDefault()?.Text;
    }
}
