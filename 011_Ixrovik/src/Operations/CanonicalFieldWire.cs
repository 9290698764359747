using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The canonical field wire rule both write paths enforce before anything is
    /// written (content-store.md, Canonical Field Wire).
    /// </summary>
    internal static class CanonicalFieldWire
    {
        /// <summary>
        /// True when this save line says its value is a canonical field JSON - the
        /// wire a provider's own editor renders. Only such a line is judged against
        /// the kind the store listed for the field; any other value was accepted and
        /// judged before now and stays judged that way, so agent callers and the old
        /// filler are unaffected.
        /// </summary>
        internal static bool IsMarked(EditOperation operation)
        {
            return operation is EditFieldOperation field
                && !string.IsNullOrWhiteSpace(field.ValueKind);
        }

        /// <summary>
        /// The plain words refusing a marked line whose value cannot be meant as
        /// the field it names, or null when the line is sound.
        /// </summary>
        internal static string Refusal(EditFieldOperation field, FieldValue listed)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));

            if (string.IsNullOrWhiteSpace(field.ValueKind))
                return null;

            // The name is checked first, so an unknown kind is refused before the listed field is
            // even looked at.
            if (!TryKind(field.ValueKind, out var marked))
                return "The save says its value is a canonical '" + field.ValueKind + "', which is not a field kind this version knows. Nothing was written.";

            // A null listed value means the field is no longer on the editing view, which differs
            // from a kind mismatch.
            if (listed == null)
                return "The field is not on the item's editing view any more. Reload the item before saving again.";

            if (marked != listed.Kind)
                return "The editor sent a " + marked + " value for '" + listed.Name +
                    "', which the store now lists as " + listed.Kind + ". Reload the item before saving again.";

            if (!CanonicalFieldValues.IsCanonical(marked, field.Value))
                return "The value sent for '" + listed.Name + "' says it is a canonical " + marked + " but is not spelled as one, so nothing was written.";

            return null;
        }

        private static bool TryKind(string text, out ContentFieldKind kind)
        {
            kind = default;
            var value = text.Trim();

            // Enum.TryParse would accept "3" or "-1" as numbers, so names only are allowed here.
            if (value.Length == 0 || char.IsDigit(value[0]) || value[0] == '-')
                return false; // a kind is its name; its number is never accepted

            return Enum.TryParse(value, ignoreCase: true, out kind)
                && Enum.IsDefined(typeof(ContentFieldKind), kind)
                && kind != ContentFieldKind.Unknown;
        }
    }
}
