using System;

namespace Ixrovik.Operations
{
    // Represents the addition of an item version.
    // - Item: the version the new one was added from
    // - Language: the language asked for, when it is another one
    // - NewVersion: the version number that was created

    public class AddVersionOperation : EditOperation, IPromoteItemId
    {
        public ItemDescriptor Item { get; set; }

        /// <summary>
        /// Not stored in the database.
        /// </summary>
        [DbIgnore]
        public Guid ItemId { get; set; }

        /// <summary>
        /// The language the version is added in; blank adds it in the item's own language.
        /// </summary>
        public string Language { get; set; }

        public int NewVersion { get; set; }

        /// <summary>
        /// Whether the version is added in a language other than the addressed item's.
        /// </summary>
        public bool AddsInAnotherLanguage()
        {
            return !string.IsNullOrWhiteSpace(Language)
                && !string.Equals(Language.Trim(), Item?.Language, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The language the new version stands in.
        /// </summary>
        public string AddedLanguage()
        {
            return AddsInAnotherLanguage() ? Language.Trim() : Item?.Language;
        }
    }
}
