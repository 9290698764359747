/*
 * True only for Sitecore's layout or final layout field ID; a null ID gives false.
 */
using Sitecore.Data;
using Sitecore;

namespace Ixrovik.AiSearch
{
    public static class EmbeddingLayoutFieldHelper
    {
        public static bool IsLayoutOrFinalLayoutField(ID fieldId) =>
            fieldId != null && (fieldId == FieldIDs.LayoutField || fieldId == FieldIDs.FinalLayoutField);
    }
}
