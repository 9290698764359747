/*
 * Request body naming one edit operation by string id and an action on it; its wire keys follow
 * serializer settings.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class OperationImpactRequest
    {
        public string OperationId { get; set; }
        public string Action { get; set; }
    }
}
