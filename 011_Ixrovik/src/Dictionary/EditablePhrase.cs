using Ixrovik.Content.Contracts;

namespace Ixrovik.Dictionary;

/// <summary>One dictionary phrase as a reviewer edits it: the phrase field of its dictionary item.</summary>
public class EditablePhrase
{
    public FieldValue Field { get; }

    public EditablePhrase(FieldValue field)
    {
        Field = field;
    }
}
