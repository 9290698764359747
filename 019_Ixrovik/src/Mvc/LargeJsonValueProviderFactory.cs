/*
 * Turns a JSON request body into flat MVC model-binding keys, using Newtonsoft.Json in place of
 * JavaScriptSerializer. GetValueProvider checks the content type and length and reads the whole
 * body, leaving the stream rewound. It then parses the body to a JToken and passes it to
 * AddToDictionary. AddToDictionary walks the tree recursively and stores each leaf value under a
 * dotted or indexed path. The resulting case-insensitive dictionary backs a
 * DictionaryValueProvider, and returning null at any step lets other providers take the request.
 */
namespace Ixrovik.Mvc
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Web.Mvc;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A custom ValueProviderFactory that does not have the MaxJsonLength limitation
    /// of the default JsonValueProviderFactory (which uses ASP.NET's JavaScriptSerializer).
    /// This factory uses the Newtonsoft.Json library which has no max length limit.
    /// </summary>
    public class LargeJsonValueProviderFactory : ValueProviderFactory
    {
        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            if (controllerContext == null)
                throw new ArgumentNullException(nameof(controllerContext));

            var request = controllerContext.HttpContext.Request;
            string contentType = request.ContentType ?? string.Empty;

            // This is a prefix match, so "application/json; charset=utf-8" also passes.
            if (!contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                return null;

            if (request.ContentLength == 0)
                return null;

            // Read the raw JSON content
            request.InputStream.Position = 0;
            string jsonContent;
            // With detectEncoding true, a byte-order mark overrides ContentEncoding, and leaveOpen
            // true keeps the request stream usable after the reader is disposed.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding, true, 4096, true))
            {
                jsonContent = reader.ReadToEnd();
            }
            // Rewinding again lets anything that reads the body later start from the beginning.
            request.InputStream.Position = 0;

            if (string.IsNullOrWhiteSpace(jsonContent))
                return null;

            try
            {
                // Parse using Newtonsoft.Json which has no max length limit
                var token = JsonConvert.DeserializeObject<JToken>(jsonContent);

                if (token == null)
                    return null;

                // Keys compare case-insensitively, so "Name" and "name" in the same JSON land in
                // one entry and the later value wins.
                var dictionary = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                AddToDictionary(dictionary, string.Empty, token);

                return new DictionaryValueProvider<string>(dictionary, CultureInfo.CurrentCulture);
            }
            catch (JsonException)
            {
                // Let other value providers handle invalid JSON
                return null;
            }
        }

        /// <summary>
        /// Example: {"a":{"b":[1,2]},"c":null} yields a.b[0]="1" and a.b[1]="2", and c is left out.
        /// </summary>
        private static void AddToDictionary(Dictionary<string, string> dictionary, string prefix, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = (JObject)token;
                    foreach (var property in obj.Properties())
                    {
                        string key = string.IsNullOrEmpty(prefix) ? property.Name : prefix + "." + property.Name;
                        AddToDictionary(dictionary, key, property.Value);
                    }
                    break;

                case JTokenType.Array:
                    var arr = (JArray)token;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        // With an empty prefix, as for an array at the root, the keys come out as
                        // "[0]", "[1]" and so on.
                        string key = $"{prefix}[{i}]";
                        AddToDictionary(dictionary, key, arr[i]);
                    }
                    break;

                case JTokenType.Null:
                case JTokenType.Undefined:
                    // Null is skipped - ASP.NET MVC convention
                    break;

                default:
                    // Convert the value to string
                    string value = token.ToString();
                    // A scalar at the root has no key, so a body such as 42 produces an empty
                    // dictionary.
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        dictionary[prefix] = value;
                    }
                    break;
            }
        }
    }
}
