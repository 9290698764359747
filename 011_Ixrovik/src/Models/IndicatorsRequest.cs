/*
 * Request body of item ids and provider names as strings, plus a language, a database name and an
 * optional session id; it has no JSON attributes, so its wire keys follow serializer settings.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class IndicatorsRequest
    {
        public List<string> ItemIds { get; set; }
        public List<string> Providers { get; set; }
        public string Language { get; set; }
        public Guid? SessionId { get; set; }
        public string Database { get; set; }
    }
}
