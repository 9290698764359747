using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// The editing contract's enumerated coverage: the field kinds the contract CARRIES,
    /// in the one table every surface that covers field kinds answers to.
    /// </summary>
    public static class CoveredFieldKinds
    {
        /// <summary>Every covered kind with its presence model.</summary>
        public static IReadOnlyList<CoveredFieldKind> All => Table;

        /// <summary>The covered kind naming this kind, or null when the table does not cover it.</summary>
        public static CoveredFieldKind? Find(ContentFieldKind kind)
        {
            foreach (var covered in Table)
                if (covered.Kind == kind)
                    return covered;
            return null;
        }

        /// <summary>Whether the table covers this kind.</summary>
        public static bool Covers(ContentFieldKind kind) => Find(kind) != null;

        /// <summary>Whether every one of the kinds is within the table.</summary>
        public static bool CoverAll(IEnumerable<ContentFieldKind> kinds)
        {
            if (kinds == null)
                throw new ArgumentNullException(nameof(kinds));
            // An empty sequence counts as covered.
            return kinds.All(Covers);
        }

        /// <summary>
        /// The kinds the table does NOT cover, in first occurrence order with each kind ONCE.
        /// </summary>
        public static IReadOnlyList<ContentFieldKind> Uncovered(IEnumerable<ContentFieldKind> kinds)
        {
            if (kinds == null)
                throw new ArgumentNullException(nameof(kinds));
            // Each lookup scans the table in order; Distinct keeps the first occurrence of each
            // kind.
            return kinds.Where(kind => !Covers(kind)).Distinct().ToList().AsReadOnly();
        }

        /// <summary>Whether the field's kind is covered and the field itself is writable.</summary>
        public static bool CanEdit(FieldValue field)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            return Covers(field.Kind) && field.CanWrite;
        }

        /// <summary>
        /// The kinds marked per value may be missing from some records of a group; the plain text
        /// kinds, the single reference and native text may not.
        /// </summary>
        private static readonly IReadOnlyList<CoveredFieldKind> Table = new List<CoveredFieldKind>
        {
            new CoveredFieldKind(ContentFieldKind.Text, "single-line text"),
            new CoveredFieldKind(ContentFieldKind.MultilineText, "multi-line text"),
            new CoveredFieldKind(ContentFieldKind.Reference, "single reference"),
            new CoveredFieldKind(ContentFieldKind.RichText, "rich text", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Boolean, "boolean", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Integer, "integer", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Number, "number", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Date, "date", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.DateTime, "date and time", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.TextList, "list of strings", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.KeyValueList, "list of key-value pairs", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.ReferenceList, "list of references", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Link, "link", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Json, "JSON", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Image, "image", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.Attachment, "attachment", coverageIsPerValue: true),
            new CoveredFieldKind(ContentFieldKind.NativeText, "store-native text")
        }.AsReadOnly();
    }

    /// <summary>One covered kind, its label and its presence model.</summary>
    public sealed class CoveredFieldKind
    {
        public CoveredFieldKind(ContentFieldKind kind, string label, bool coverageIsPerValue = false)
        {
            // An undefined enum value is rejected so the table can never cover a kind that does
            // not exist.
            if (!Enum.IsDefined(typeof(ContentFieldKind), kind))
                throw new ArgumentOutOfRangeException(nameof(kind));

            Kind = kind;
            Label = ContentArguments.Required(label, nameof(label));
            CoverageIsPerValue = coverageIsPerValue;
        }

        /// <summary>The kind this entry names.</summary>
        public ContentFieldKind Kind { get; }

        /// <summary>The surfaces' one wording for the kind in an explanation ("a list of references is not editable yet").</summary>
        public string Label { get; }

        /// <summary>Whether a value of this kind may be missing from some records of its group while covered elsewhere.</summary>
        public bool CoverageIsPerValue { get; }
    }
}
