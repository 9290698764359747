/*
 * Turns a JSON request body into flat name/value pairs for model binding; for example,
 * {"a":{"b":[1]}} yields a.b[0]=1. It acts only on requests with a JSON content type and a body.
 * It reads the whole input stream as text, parses it with Newtonsoft.Json and walks the token tree
 * recursively. Empty, null or unparsable bodies produce no provider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Mvc;

namespace Ixrovik.Mvc
{
    /// <summary>
    /// Value provider for JSON request bodies.
    /// </summary>
    /// <remarks>
    /// Implementation heavily inspired by the default ValueProvider and JValueProvider.
    /// Modified to use Newtonsoft.Json instead for it's less restrictive JSON parser.
    /// </remarks>
    /// <see cref="System.Web.Mvc.ValueProviderFactory"/>
    /// <see cref="System.Web.Mvc.JsonValueProviderFactory"/>
    public class LargeJsonValueProviderFactory : ValueProviderFactory
    {
        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            if (controllerContext == null) throw new ArgumentNullException("controllerContext");

            var req = controllerContext.HttpContext.Request;
            // This is a prefix match, so a content type with a charset suffix, such as
            // application/json; charset=utf-8, is accepted.
            if (!(req.ContentType ?? string.Empty).StartsWith(
                    System.Net.Mime.MediaTypeNames.Application.Json,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (req.ContentLength == 0)
            {
                return null;
            }
            // The stream is rewound before reading in case it was already consumed, and again
            // afterwards so later readers see the full body. The leaveOpen argument keeps the
            // request stream usable after the reader is disposed.
            req.InputStream.Position = 0;
            string bodyText;
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding, true, 4096, true))
            {
                bodyText = reader.ReadToEnd();
            }
            req.InputStream.Position = 0;
            if (string.IsNullOrWhiteSpace(bodyText))
            {
                return null;
            }
            try
            {
                //parse into JToken
                var jsonData = JsonConvert.DeserializeObject<JToken>(bodyText);
                if (jsonData == null)
                {
                    return null;    //nothing to do here
                }

                // Keys compare case-insensitively, so names that differ only in case collapse into
                // one entry, with the later one winning.
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                AddToDictionary(dictionary, string.Empty, jsonData);

                return new DictionaryValueProvider<string>(dictionary, CultureInfo.CurrentCulture);
            }
            catch (JsonException)
            {
                //invalid JSON, nothing we can do
                return null;
            }
        }

        private static void AddToDictionary(Dictionary<string, string> dictionary, string prefix, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var jsonObject = ((JObject)token);
                    foreach (var dataPair in jsonObject)
                    {
                        string newPrefix = string.IsNullOrEmpty(prefix) ? dataPair.Key : prefix + "." + dataPair.Key;
                        AddToDictionary(dictionary, newPrefix, dataPair.Value);
                    }
                    break;
                case JTokenType.Array:
                {
                    var array = (JArray)token;
                    for (int i = 0; i < array.Count; i++)
                    {
                        // Indexes are appended without a dot, so items of a top-level array become
                        // [0] and [1], while those of a tags property become tags[0].
                        var newPrefix = $"{prefix}[{i}]";
                        AddToDictionary(dictionary, newPrefix, array[i]);
                    }
                    break;
                }
                case JTokenType.Null:
                case JTokenType.Undefined:
                    if (string.IsNullOrEmpty(prefix))
                    {
                        return;     //nothing to add
                    }
                    // A JSON null under a name is kept as a null entry so the key is still
                    // present, while a bare top-level null adds nothing.
                    dictionary[prefix] = null;
                    break;
                default:
                    // A scalar is stored as its plain text without JSON quoting, so true becomes
                    // True; a bare top-level scalar has no name and is dropped.
                    var s = token.ToString();
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        dictionary[prefix] = s;
                    }
                    break;
            }
        }
    }

}
