/*
 * Describes which content capabilities a store offers and at what level.
 * ContentCapabilityImplementation records whether a capability has a reader and a writer, and
 * rejects combinations the capability cannot have. ContentCapabilitySet combines a list of these
 * implementations with the store's writability to give one CapabilitySupport value per capability,
 * computed by Evaluate. Two attribute types let interfaces be tagged with capability roles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ixrovik.Content;

namespace Ixrovik.Providers
{
    /// <summary>
    /// Explicitly assigns an inherited reader or writer contract to one capability. A single source
    /// interface may have different reader and writer roles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    public sealed class ContentCapabilityRoleAttribute : Attribute
    {
        /// <summary>
        /// Reads and Writes default to false, so an attribute that sets neither gives the interface
        /// no role for that capability. AllowMultiple lets one interface carry one attribute per
        /// capability.
        /// </summary>
        public ContentCapabilityRoleAttribute(ContentCapability capability)
        {
            Capability = capability;
        }

        public ContentCapability Capability { get; }
        public bool Reads { get; set; }
        public bool Writes { get; set; }
    }

    /// <summary>A declared composite role has explicitly assigned service contracts.</summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public sealed class ContentCapabilityServiceAttribute : Attribute
    {
    }

    /// <summary>
    /// Validation happens once here so consumers can rely on it: a write-only capability never has
    /// a reader, and Locales, TypeInheritance and GraphQL never have a writer.
    /// </summary>
    public sealed class ContentCapabilityImplementation
    {
        public ContentCapabilityImplementation(ContentCapability capability, bool hasReader, bool hasWriter)
        {
            // Rejects values cast from integers that name no member of the enum.
            if (!Enum.IsDefined(typeof(ContentCapability), capability))
            {
                throw new ArgumentOutOfRangeException(nameof(capability));
            }
            if (hasReader && IsWriteOnly(capability))
            {
                throw new ArgumentException("A write-only capability cannot advertise a reader.", nameof(hasReader));
            }
            if (hasWriter
                && (capability == ContentCapability.Locales
                    || capability == ContentCapability.TypeInheritance
                    || capability == ContentCapability.GraphQL))
            {
                throw new ArgumentException("This capability has no writer contract.", nameof(hasWriter));
            }

            Capability = capability;
            HasReader = hasReader;
            HasWriter = hasWriter;
        }

        public ContentCapability Capability { get; }
        public bool HasReader { get; }
        public bool HasWriter { get; }

        /// <summary>
        /// These capabilities can only be written. One of them with neither flag set is still
        /// accepted and later evaluates to None.
        /// </summary>
        private static bool IsWriteOnly(ContentCapability capability)
        {
            return capability == ContentCapability.TypeAuthoring
                || capability == ContentCapability.TypeChange
                || capability == ContentCapability.Creation
                || capability == ContentCapability.Lock
                || capability == ContentCapability.MediaUpload
                || capability == ContentCapability.Publishing
                || capability == ContentCapability.Clone;
        }
    }

    /// <summary>
    /// The support table is filled once from the input sequence and never exposed, so later changes
    /// to that sequence do not affect the set.
    /// </summary>
    public sealed class ContentCapabilitySet
    {
        private readonly IReadOnlyDictionary<ContentCapability, CapabilitySupport> _support;

        public ContentCapabilitySet(
            bool canWrite,
            IEnumerable<ContentCapabilityImplementation> implementations)
        {
            if (implementations == null)
            {
                throw new ArgumentNullException(nameof(implementations));
            }

            Dictionary<ContentCapability, CapabilitySupport> rows = new Dictionary<ContentCapability, CapabilitySupport>();
            // A null element or a second entry for the same capability fails the whole
            // construction, rather than being skipped or overwriting the first entry.
            foreach (ContentCapabilityImplementation implementation in implementations)
            {
                if (implementation == null)
                {
                    throw new ArgumentException("A capability implementation cannot be null.", nameof(implementations));
                }
                if (rows.ContainsKey(implementation.Capability))
                {
                    throw new ArgumentException("Duplicate capability: " + implementation.Capability, nameof(implementations));
                }
                rows.Add(
                    implementation.Capability,
                    Evaluate(implementation.HasReader, implementation.HasWriter, canWrite));
            }
            _support = rows;
        }

        public CapabilitySupport Hierarchy => Get(ContentCapability.Hierarchy);
        public CapabilitySupport Versions => Get(ContentCapability.Versions);
        public CapabilitySupport Locales => Get(ContentCapability.Locales);
        public CapabilitySupport TypeInheritance => Get(ContentCapability.TypeInheritance);
        public CapabilitySupport StandardValues => Get(ContentCapability.StandardValues);
        public CapabilitySupport TypeAuthoring => Get(ContentCapability.TypeAuthoring);
        public CapabilitySupport TypeChange => Get(ContentCapability.TypeChange);
        public CapabilitySupport Creation => Get(ContentCapability.Creation);
        public CapabilitySupport Layout => Get(ContentCapability.Layout);
        public CapabilitySupport Lock => Get(ContentCapability.Lock);
        public CapabilitySupport Security => Get(ContentCapability.Security);
        public CapabilitySupport Workflow => Get(ContentCapability.Workflow);
        public CapabilitySupport MediaUpload => Get(ContentCapability.MediaUpload);
        public CapabilitySupport Publishing => Get(ContentCapability.Publishing);
        public CapabilitySupport Comments => Get(ContentCapability.Comments);
        public CapabilitySupport Clone => Get(ContentCapability.Clone);

        /// <summary>
        /// Undefined values throw, while a defined capability that was never supplied reports None.
        /// The named properties above all read through this method.
        /// </summary>
        public CapabilitySupport Get(ContentCapability capability)
        {
            if (!Enum.IsDefined(typeof(ContentCapability), capability))
            {
                throw new ArgumentOutOfRangeException(nameof(capability));
            }

            CapabilitySupport support;
            return _support.TryGetValue(capability, out support)
                ? support
                : CapabilitySupport.None;
        }

        /// <summary>
        /// Write support counts only when the store can write; otherwise the result falls back to
        /// the reader flag. Example: a writer-only Publishing on a read-only store gives None,
        /// while Hierarchy with both reader and writer on that store gives Read.
        /// </summary>
        public static CapabilitySupport Evaluate(bool hasReader, bool hasWriter, bool canWrite)
        {
            if (hasWriter && canWrite)
            {
                return CapabilitySupport.ReadWrite;
            }
            return hasReader ? CapabilitySupport.Read : CapabilitySupport.None;
        }
    }
}
