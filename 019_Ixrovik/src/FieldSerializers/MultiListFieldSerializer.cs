/*
 * Serializes list-type reference fields as a JSON array of the referenced items. Each
 * pipe-separated ID is resolved in the field's language, and each item found becomes an object
 * with its id, path, ID path and icon.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Sites;

namespace Ixrovik.FieldSerializers
{
    public class MultiListFieldSerializer : FieldSerializerBase
    {
        private static readonly List<string> _treeTypes = new List<string>
        {
            "enhanced treelist",
            "multilist",
            "treelist",
            "tree list",
            "treelistex",
            "tag treelist",
            "multiroot treelist"
        };

        public override void Serialize(Sitecore.Data.Fields.Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
        {
            var sourceField = field.Source;
            // The database comes from the source's DatabaseName parameter, lowercased, or from the
            // field's own database name when that is empty. If the lookup still yields null, the
            // field's database object is used.
            string dbName = StringUtil.ExtractParameter("DatabaseName", sourceField).Trim().ToLower();
            if (string.IsNullOrEmpty(dbName))
                dbName = field.Database.Name.ToLower();

            var tree = Sitecore.Data.Database.GetDatabase(dbName);
            if (tree == null)
            {
                tree = field.Database;
            }

            writer.WriteStartArray();
            // Empty segments are dropped and unresolved IDs are left out silently, so the array
            // can be shorter than the stored list. "id" is the token exactly as stored.
            foreach (var item in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var multilistItem = tree.GetItem(item, field.Language);

                if (multilistItem != null)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", item);
                    writer.WriteString("path", multilistItem.Paths.Path);
                    writer.WriteString("idPath", multilistItem.Paths.LongID);
                    writer.WriteString("icon", Helper.GetItemIcon(multilistItem, false));
                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();
        }

        public override IEnumerable<string> GetFieldTypes()
        {
            return _treeTypes; 
        }
    }
}
