using System;
using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>Marks history rows that record a change made outside Ixrovik; every row of
    /// one outside change carries the same burst id.</summary>
    public sealed class OutsideEditMark
    {
        public Guid BurstId { get; set; }

        /// <summary>The name of the system the change came from.</summary>
        public string Source { get; set; }

        public List<string> Actors { get; set; } = new List<string>();

        /// <summary>False when the source could not hand over the changed values; such a mark
        /// names no before or after values.</summary>
        public bool ValuesKnown { get; set; }

        /// <summary>True when the source did not confirm who made the change.</summary>
        public bool SourceUnconfirmed { get; set; }

        /// <summary>Why no values were read, for diagnostics.</summary>
        public string WithheldReason { get; set; }

        /// <summary>The field that changed in this row.</summary>
        public string FieldName { get; set; }

        public string FieldType { get; set; }

        public bool Untracked { get; set; }

        /// <summary>The line a person reads, wherever this change appears.</summary>
        public string Describe()
        {
            return "Changed in " + (string.IsNullOrWhiteSpace(Source) ? "the CMS" : Source)
                   + (Actors == null || Actors.Count == 0 ? string.Empty : " by " + string.Join(", ", Actors))
                   + (SourceUnconfirmed ? " (source unconfirmed)" : string.Empty);
        }
    }
}
