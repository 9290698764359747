using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// The result of a set_fields batch. Fields that validate are written in the same call -
/// none of them is held back waiting on another - but a field that fails to lock, or whose
/// write is rejected, must stay visible rather than vanish into a count: an agent that cannot
/// see which fields it did not update will retry the whole batch, and against items shared
/// between agents that turns one locked field into a livelock.
/// </summary>
internal sealed class EditFieldsOutcome
{
    /// <summary>
    /// Why an all-refused batch wrote nothing. The entry text rides underneath it rather than
    /// leading, so the model reads the refusal before the first per-field reason.
    /// </summary>
    internal const string NothingWrittenPrefix = "No fields were updated. ";

    /// <summary>
    /// Example: errors "'Title': locked" and "'Body': invalid" produce "No fields were updated.
    /// 'Title': locked; 'Body': invalid".
    /// </summary>
    internal static string Refused(IEnumerable<string> errors) => NothingWrittenPrefix + string.Join("; ", errors);

    /// <summary>
    /// A single 'field' string is itself a batch whose items can each fail on their own;
    /// this is how such an error names the field it belongs to.
    /// </summary>
    internal static string EntryError(string requestedField, string error) => "'" + requestedField + "': " + error;

    /// <summary>
    /// Entries are stored already quoted, so both lists join into the message without any further
    /// formatting.
    /// </summary>
    private readonly List<string> _updated = new();
    private readonly List<string> _failed = new();

    /// <summary>
    /// Counts only written fields; a failed field is never counted here.
    /// </summary>
    public int UpdatedCount => _updated.Count;

    /// <summary>One field's write result. A null or empty error counts as written.</summary>
    public void Record(string fieldName, string executeError)
    {
        // An empty error string counts as written, the same as null; a whitespace-only error
        // counts as a failure.
        if (string.IsNullOrEmpty(executeError))
        {
            _updated.Add("'" + fieldName + "'");
        }
        else
        {
            Fail(fieldName, executeError);
        }
    }

    /// <summary>
    /// Adds to the failed list without a write result, for a field that was refused before any
    /// write was attempted.
    /// </summary>
    public void Fail(string fieldName, string error) => _failed.Add($"'{fieldName}' ({error})");

    /// <summary>
    /// The success message, or null when any field failed, so a partial batch is never
    /// reported as a clean write.
    /// </summary>
    public string Message => _failed.Count > 0
        ? null
        : _updated.Count == 1
            ? "Field updated."
            : $"{_updated.Count} fields updated.";

    /// <summary>Null unless at least one field failed; then every field lands on one of the two lists.</summary>
    public string Error => _failed.Count == 0
        ? null
        : (_updated.Count == 0 ? "" : "Updated: " + string.Join(", ", _updated) + ". ")
            + "Not updated: " + string.Join(", ", _failed) + ".";
}
