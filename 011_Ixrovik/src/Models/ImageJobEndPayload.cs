using Newtonsoft.Json;
using Ixrovik.Operations;
using System;

namespace Ixrovik.Models
{
    /// <summary>
    /// Payload sent to the client when a background image-save job completes.
    /// </summary>
    [PreserveNames]
    public class ImageJobEndPayload
    {
        /// <summary>
        /// Non-nullable, but nothing sets it here, so whoever builds the payload must assign it
        /// before sending.
        /// </summary>
        public string JobKey { get; set; } = null!;

        public Guid FieldId { get; set; }

        /// <summary>
        /// Same rule as JobKey: the null-forgiving default leaves it null until a caller assigns
        /// it.
        /// </summary>
        public ItemDescriptor Item { get; set; } = null!;

        public bool Succeeded { get; set; }

        /// <summary>
        /// Nullable, so a payload may carry no message for either outcome.
        /// </summary>
        public string? Message { get; set; }
    }
}
