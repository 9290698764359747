using System;
using Ixrovik.ComponentProviders;

namespace Ixrovik.Content.Editor
{
    // Internal bridge from neutral descriptors to data-specific mutation paths.
    public sealed class EditorFieldReference
    {
        public ContentItemReference Item { get; set; } = null!;

        public Guid Id { get; set; }

        /// <summary>
        /// Only Newtonsoft.Json is told to skip this; System.Text.Json has no ignore attribute on
        /// it here.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public object? NativeField { get; set; }
    }
}
