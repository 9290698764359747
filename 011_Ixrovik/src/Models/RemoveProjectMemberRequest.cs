namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class RemoveProjectMemberRequest
    {
        /// <summary>
        /// Only MemberId is sent, unlike AddProjectMemberRequest, which also names the project.
        /// </summary>
        [JsonProperty("memberId")]
        [System.Text.Json.Serialization.JsonPropertyName("memberId")]
        public Guid MemberId { get; set; }
    }
}
