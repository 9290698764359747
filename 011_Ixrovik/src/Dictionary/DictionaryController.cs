using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.Sites;

namespace Ixrovik.Dictionary
{
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class DictionaryController : BaseController
    {
        private readonly FieldSerializer _fieldSerializer;
        private readonly IEnumerable<IEditableDictionaryReader> _dictionaryReaders;

        public DictionaryController(FieldSerializer fieldSerializer,
            IEnumerable<IEditableDictionaryReader> dictionaryReaders)
        {
            _fieldSerializer = fieldSerializer;
            _dictionaryReaders = dictionaryReaders;
        }
        
        public ActionResult Edit()
        {
            return Content("Ye");
        }
        
        /// <summary>
        /// Writes a JSON object of phrase key to serialized field value straight to the response;
        /// the returned result only sets the status.
        /// </summary>
        public ActionResult Index(string siteName, string language)
        {
            var site = AmbientSites.GetByName(siteName);

            if (site == null)
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            // A site without a content store or rootPath is rejected before any reader runs.
            if (string.IsNullOrEmpty(site.DatabaseName) || string.IsNullOrEmpty(site.RootPath))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid site");

            Dictionary<string, EditablePhrase> dictionary = new();
            foreach (var reader in _dictionaryReaders)
            {
                // Later readers overwrite earlier ones on the same key, so the order of
                // _dictionaryReaders decides which phrase wins.
                dictionary = MergeDictionary(dictionary, reader.GetEditableTranslations(site, language));
            }

            using var jsonWriter = new Utf8JsonWriter(Response.OutputStream);

            jsonWriter.WriteStartObject();

            if (dictionary != null)
            {
                foreach (var phrase in dictionary)
                {
                    // Entries with an empty key are left out.
                    if(string.IsNullOrEmpty(phrase.Key))
                        continue;

                    jsonWriter.WritePropertyName(phrase.Key);
                    _fieldSerializer.Serialize(phrase.Value.Field, phrase.Value.Owner, phrase.Value.Descriptor, jsonWriter,
                        phrase.Value.Value, null); 
                }
            }

            jsonWriter.WriteEndObject();

            Response.ContentType = "application/json";

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        private static Dictionary<string, T> MergeDictionary<T>(Dictionary<string, T> previous, Dictionary<string, T> additional)
        {
            // A null starting dictionary is replaced by the reader's result; otherwise the first
            // dictionary is changed in place.
            if (previous == null)
                return additional;

            foreach (var kv in additional)
            {
                // Overwrite with later value
                previous[kv.Key] = additional[kv.Key];
            }

            return previous;
        }
    }

    /// <summary>
    /// One dictionary phrase as its reader found it: the phrase field of its dictionary entry, the
    /// entry it belongs to, the field's descriptor and the stored value.
    /// </summary>
    public class EditablePhrase
    {
        public EditorFieldReference Field { get; }

        public ContentItemDescriptor Owner { get; }

        public ContentFieldDescriptor Descriptor { get; }

        public string Value { get; }

        public EditablePhrase(EditorFieldReference field, ContentItemDescriptor owner, ContentFieldDescriptor descriptor, string value)
        {
            Field = field;
            Owner = owner;
            Descriptor = descriptor;
            Value = value;
        }
    }
}
