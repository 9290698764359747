/*
 * Produces a new image field value and reads media IDs from image and file fields; the fields
 * themselves are never written. GetImageFieldValue parses the current XML, updates the mediaid and
 * alt attributes and returns the serialized string for the caller to store. A null field or a
 * field of another type gives an empty string or null.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;

namespace Ixrovik {

    /// <summary>
    /// A support class for reading and writing the special field types ImageField and FileField.
    /// </summary>
    public class SpecialFieldsSupport {

        public virtual string GetImageFieldValue(Field field, ID mediaId, String altTxt) {
            if (field == null) {
                return "";
            }

            if (field.TypeKey == "image") {
                ImageField iField = (ImageField)field;
                string currentVal = iField.Value;
                return BuildImageFieldValue(currentVal, mediaId, altTxt);
            }

            return "";
        }

        /// <summary>
        /// A null mediaId or altTxt leaves that attribute as it was. For example, an empty current
        /// value with a media ID and alt "Logo" yields one unformatted &lt;image mediaid="..."
        /// alt="Logo" /&gt; element.
        /// </summary>
        private static String BuildImageFieldValue(String currentValue, ID mediaId, String altTxt) {
            XElement imageElement = ParseImageElement(currentValue);
            if (mediaId != null) SetAttributeValue(imageElement, "mediaid", mediaId.ToString());
            if (altTxt != null) SetAttributeValue(imageElement, "alt", altTxt);
            return imageElement.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Invalid XML or a root other than image is replaced by an empty image element, so any
        /// earlier attributes are lost.
        /// </summary>
        private static XElement ParseImageElement(String currentValue) {
            if (!string.IsNullOrWhiteSpace(currentValue)) {
                try {
                    var parsed = XElement.Parse(currentValue);
                    if (string.Equals(parsed.Name.LocalName, "image", StringComparison.OrdinalIgnoreCase))
                        return parsed;
                }
                catch {
                    /* fallthrough to empty element */
                }
            }
            return new XElement("image");
        }

        private static void SetAttributeValue(XElement element, String attributeName, String value) {
            // Names are matched ignoring case, so an existing MediaId attribute keeps its casing
            // and only its value changes.
            var existing = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, attributeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) {
                existing.Value = value ?? String.Empty;
            }
            else
                element.SetAttributeValue(attributeName, value);
        }

        public virtual ID GetMediaIdFromImageField(Field field) {
            if (field == null) {
                return null;
            }

            if (field.TypeKey == "image") {
                ImageField iField = (ImageField)field;
                return iField.MediaID;
            }

            return null;
        }

        public virtual ID GetMediaIdFromFileField(Field field) {
            if (field == null) {
                return null;
            }

            if (field.TypeKey == "file") {
                FileField iField = (FileField)field;
                return iField.MediaID;
            }

            return null;
        }
    }
}
