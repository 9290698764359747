/*
 * A settable description of one item for the editor: its identity, language, template, version
 * numbers, paths, database, read-only and unchecked reasons, parent, state, security, custom
 * properties and fields. No property is marked JsonIgnore, so all of it takes part in
 * serialization.
 */
namespace Ixrovik.Content.Editor
{
    public sealed class EditorItemSourceModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = "";

        public string Language { get; set; } = "";

        public Guid TemplateId { get; set; }

        public string? TypeKey { get; set; }

        public string? TemplateName { get; set; }

        public int Version { get; set; }

        public int Versions { get; set; }

        public string Path { get; set; } = "";

        public string IdPath { get; set; } = "";

        public bool? PathIsAddress { get; set; }

        public string? Revision { get; set; }

        public string Database { get; set; } = "";

        public string? ReadOnlyReason { get; set; }

        public string? UncheckedReason { get; set; }

        public string? UncheckedReasonCode { get; set; }

        public Guid ParentId { get; set; }

        public Guid? MainItemId { get; set; }

        public bool HasChildren { get; set; }

        public string IconPath { get; set; } = "";

        public bool HasLayout { get; set; }

        public bool IsImageMedia { get; set; }

        /// <summary>
        /// State starts as a new instance, while Security stays null until it is set.
        /// </summary>
        public EditorItemStateModel State { get; set; } = new();

        public EditorItemSecurityModel? Security { get; set; }

        public IReadOnlyList<EditorItemPropertyModel> CustomProperties { get; set; }
            = Array.Empty<EditorItemPropertyModel>();

        /// <summary>
        /// Left null by default, unlike CustomProperties, which starts as an empty array, so a
        /// consumer can meet both null and empty.
        /// </summary>
        public IReadOnlyList<EditorFieldSourceModel>? Fields { get; set; }
    }
}
