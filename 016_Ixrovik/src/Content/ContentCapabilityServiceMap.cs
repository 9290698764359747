using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Extensions.Comments;
using Ixrovik.Extensions.GraphQL;
using Ixrovik.Extensions.Structure;
using Ixrovik.Extensions.TemplateAuthoring;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixrovik.Content;

/// <summary>
/// Derives capability services from a registration's contract list. A backend
/// that has not been converted registers in the old shape - the services inside
/// its own header check, which are not core contracts - and matches nothing
/// here, so it advertises and describes nothing. Two services behind the same
/// contract is a registration shape no backend has; it is rejected rather than
/// guessed at.
/// </summary>
internal static class ContentCapabilityServiceMap
{
    /// <summary>
    /// One row per contract and access half. Template authoring fills three halves, and standard
    /// values has both a read and a write row.
    /// </summary>
    private static readonly Role[] Roles =
    {
        new(typeof(ITemplateAuthoringExtension), ContentCapability.TypeInheritance, false),
        new(typeof(ITemplateAuthoringExtension), ContentCapability.StandardValues, false),
        new(typeof(ITemplateAuthoringExtension), ContentCapability.StandardValues, true),
        new(typeof(ITemplateAuthoringExtension), ContentCapability.TypeAuthoring, true),
        new(typeof(IWorkflowCommandsExtension), ContentCapability.Workflow, false),
        new(typeof(ICommentThreadsExtension), ContentCapability.Comments, false),
        new(typeof(ICommentThreadsExtension), ContentCapability.Comments, true),
        new(typeof(IGraphQLExtension), ContentCapability.GraphQL, false),
        new(typeof(IClonePlacementExtension), ContentCapability.Clone, true),
    };

    /// <summary>
    /// Writer false is the read half of a capability and true the write half.
    /// </summary>
    private sealed class Role
    {
        internal Role(Type contract, ContentCapability capability, bool writer)
        {
            Contract = contract;
            Capability = capability;
            Writer = writer;
        }

        internal Type Contract { get; }
        internal ContentCapability Capability { get; }
        internal bool Writer { get; }
    }

    /// <summary>
    /// The half Core's keyed surface already serves: no token, and an owner can
    /// hand nothing better for it.
    /// </summary>
    private static readonly HashSet<(ContentCapability, bool)> CoreKeyed =
        new(Roles.Select(role => (role.Capability, role.Writer)));

    /// <summary>
    /// Guards a typed capability lookup: a type that no registration can key
    /// would only ever answer null, so asking for it is refused.
    /// </summary>
    internal static class Lookup<T> where T : class
    {
        /// <summary>
        /// Worked out once per closed generic type, so each T pays for the reflection check only
        /// the first time.
        /// </summary>
        private static readonly bool Keyable = IsContract(typeof(T));

        internal static void Require()
        {
            if (!Keyable)
            {
                // The lookup fails loudly here instead of answering null for a type no
                // registration can key.
                throw new InvalidOperationException(
                    "GetCapability<" + typeof(T).FullName + ">(): no store registration can key this type, so the lookup could only answer null. A registration keys a capability service only under a Core capability type, a contract face, an extension, or a backend's own interface that states a role ([ContentCapabilityRole]) or is marked a keyed service ([ContentCapabilityService]); an old interface demoted into a backend that the backend still asks for by type must carry [ContentCapabilityService].");
            }
        }
    }

    /// <summary>
    /// A type is keyable if Core owns it, it states a role, or it is marked a keyed service.
    /// </summary>
    internal static bool IsContract(Type contract) => IsCoreContract(contract) || IsStated(contract) || IsMarkedService(contract);

    /// <summary>
    /// Whether a backend's own capability (named by its standing token, not by
    /// the access levels a role states) is stated at store scope rather than
    /// keyed inside Core. The authoring and graph-wiring halves of template
    /// authoring are the one store capability Core keys and carries to every
    /// backend alike.
    /// </summary>
    internal static bool IsStoreStated(ContentCapability capability, bool writer) => !CoreKeyed.Contains((capability, writer));

    /// <summary>
    /// Whether a backend's contract face states a capability at itself - the
    /// store-scope shape. Such a face carries no Core import link: Core arrives
    /// on the registration's engine bindings, by value, and the face stays the
    /// one plugin-owned surface. A Core contract stating a role is a programming
    /// error rather than a backend one, and throws.
    /// </summary>
    internal static bool IsStated(Type contract) => contract != null && contract.IsInterface && contract.IsDefined(typeof(ContentCapabilityRoleAttribute), inherit: false);

    /// <summary>
    /// Whether a contract, stated or not, opts into keyed-service resolution. A
    /// backend interface is the natural home of such a face, but it is opt-in:
    /// an interface a backend wants for its own code is not thereby announced as
    /// a capability to every registration.
    /// </summary>
    internal static bool IsMarkedService(Type contract) => contract != null && contract.IsInterface && contract.IsDefined(typeof(ContentCapabilityServiceAttribute), inherit: false);

    /// <summary>
    /// The reads-and-writes of every role a contract states, the attributes
    /// themselves. Customisations are ignored by inheritance on purpose: each
    /// face states its own roles, exactly as mixing in a Core contract or an
    /// extension is its own declaration.
    /// </summary>
    internal static IReadOnlyList<ContentCapabilityRoleAttribute> StatedRoles(Type contract)
    {
        // An unstated contract yields an empty list, so callers can enumerate every contract
        // without filtering first.
        if (!IsStated(contract))
        {
            return System.Array.Empty<ContentCapabilityRoleAttribute>();
        }

        // Stated roles on a Core type throw instead of being ignored.
        if (IsCoreContract(contract))
        {
            throw new System.ArgumentException(
                contract.FullName + " is a Core capability type, contract face or extension; it cannot also state a capability role.", nameof(contract));
        }

        var roles = contract.GetCustomAttributes(typeof(ContentCapabilityRoleAttribute), inherit: false)
            .Cast<ContentCapabilityRoleAttribute>()
            .ToArray();
        foreach (var role in roles)
        {
            // Guards against attribute values cast from numbers outside the enum.
            if (!System.Enum.IsDefined(typeof(ContentCapability), role.Capability))
            {
                throw new System.ArgumentException(contract.FullName + " states an undefined capability.", nameof(contract));
            }

            if (!role.Reads && !role.Writes)
            {
                throw new System.ArgumentException(
                    contract.FullName + " states " + role.Capability + " with neither a read nor a write half.", nameof(contract));
            }

            // Reading and writing are checked apart: a contract may state only the halves Core
            // does not key itself.
            if ((role.Reads && !IsStoreStated(role.Capability, false)) || (role.Writes && !IsStoreStated(role.Capability, true)))
            {
                throw new System.ArgumentException(
                    contract.FullName + " states " + role.Capability + ", which Core keys by its own type; a store cannot state it.",
                    nameof(contract));
            }

            // Two attributes naming one capability throw, even when one reads and the other
            // writes; both halves go in a single attribute.
            if (roles.Count(other => other.Capability == role.Capability) > 1)
            {
                throw new System.ArgumentException(contract.FullName + " states " + role.Capability + " twice.", nameof(contract));
            }

            // The implementation shape is what Core reasons about at import,
            // including its legal combination.
            _ = new ContentCapabilityImplementation(role.Capability, role.Reads, role.Writes);
        }

        return roles;
    }

    /// <summary>
    /// The stated services of a backend, reads and writes claimed apart and each
    /// half a single slot: the same flat index the three hard-coded checks in
    /// Core built, now read off the contract faces' own statements instead of
    /// off a list of type tokens.
    /// </summary>
    internal static IReadOnlyDictionary<(ContentCapability Capability, bool Writer), object> IndexStated(IReadOnlyDictionary<Type, object> services)
    {
        // Keys on capability and half, so one service may hold the read slot and another the write
        // slot.
        var index = new Dictionary<(ContentCapability, bool), object>();
        foreach (var claim in services)
        {
            // Marked or stated, a Core type is Core's to key: the token gate ran
            // after Core's keyed surface read the type, and no registration may
            // move that read.
            if (IsMarkedService(claim.Key) && IsCoreContract(claim.Key))
            {
                throw new System.ArgumentException(
                    claim.Key.FullName + " is a Core capability type, contract face or extension; Core keys it already, it cannot be marked a keyed service.",
                    nameof(services));
            }

            foreach (var role in StatedRoles(claim.Key))
            {
                if (role.Reads)
                {
                    Claim(index, (role.Capability, false), claim.Value);
                }

                if (role.Writes)
                {
                    Claim(index, (role.Capability, true), claim.Value);
                }
            }
        }

        return index;
    }

    private static void Claim(
        Dictionary<(ContentCapability Capability, bool Writer), object> index,
        (ContentCapability Capability, bool Writer) half,
        object service)
    {
        // Claiming the same half twice with the same instance is allowed, as when one service sits
        // under two contracts; a different instance throws.
        if (index.TryGetValue(half, out var existing) && !ReferenceEquals(existing, service))
        {
            throw new System.ArgumentException(
                "Two capability services state the " + (half.Writer ? "write" : "read") + " half of " + half.Capability + ".");
        }

        index[half] = service;
    }

    /// <summary>
    /// Besides the fixed list, any extension and any contract named in Roles counts as Core.
    /// </summary>
    private static bool IsCoreContract(Type contract)
        => contract == typeof(ILayoutReader)
           || contract == typeof(ILayoutWriter)
           || contract == typeof(IWorkflowWriter)
           || contract == typeof(IEditableLayoutReader)
           || contract == typeof(IConditionalLayoutWriter)
           || contract == typeof(IConditionalLayoutRestoreWriter)
           || contract == typeof(IConditionalLayoutLeafDeleteWriter)
           || contract == typeof(IConditionalLayoutLeafCreateWriter)
           || contract == typeof(IEditableContent)
           || contract == typeof(IContentUndo)
           || contract == typeof(IContentAccess)
           || contract == typeof(IContentChanges)
           || contract == typeof(IContentPublishing)
           || contract == typeof(IContentBrowse)
           || contract == typeof(IContentComposition)
           || contract == typeof(IContentTypes)
           || contract == typeof(IContentMutations)
           || contract == typeof(IContentMedia)
           || contract == typeof(IContentExport)
           || contract == typeof(IContentValidation)
           || contract == typeof(IContentBackendDeclaration)
           || typeof(Ixrovik.ComponentProviders.SchemaProviders.ISchemaProvider).Equals(contract)
           || IsExtension(contract)
           || Roles.Any(role => role.Contract == contract);

    /// <summary>
    /// The base extension interface itself is not an extension; only types derived from it are.
    /// </summary>
    internal static bool IsExtension(Type contract)
        => contract != typeof(IContentExtension) && typeof(IContentExtension).IsAssignableFrom(contract);

    /// <summary>
    /// The full describable set for a registration of these contracts. Stated
    /// roles from plugin-owned faces contribute as they do for Core faces, so a
    /// backend never has to edit Core's exhaustive slot list to gain a face.
    /// </summary>
    internal static ContentCapabilitySet Describe(bool canWrite, IEnumerable<Type> contracts)
    {
        // Duplicate contracts collapse here, so repeating one in the input changes nothing.
        var present = new HashSet<Type>(contracts);
        // Each Roles row gives at most one half for its contract; stated roles add their own
        // halves; grouping by capability merges the halves into one implementation.
        var tokens = Roles.Select(role => (role.Capability, Reads: !role.Writer && present.Contains(role.Contract),
                Writes: role.Writer && present.Contains(role.Contract)))
            .Concat(present.SelectMany(StatedRoles)
                .Select(role => (role.Capability, role.Reads, role.Writes)))
            .GroupBy(half => half.Capability)
            .Select(group => new ContentCapabilityImplementation(
                group.Key,
                group.Any(half => half.Reads),
                group.Any(half => half.Writes)));
        // A capability comes out even when no half of it is present, as a token with neither reads
        // nor writes.
        return new ContentCapabilitySet(canWrite, tokens);
    }
}
