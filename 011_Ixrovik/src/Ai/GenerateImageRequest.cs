/*
 * Holds the inputs of an image generation request: page item, field id, item, prompt, quality,
 * session id and WizardId descriptor.
 */
using System;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
    public class GenerateImageRequest
    {
        public ItemDescriptor PageItem { get; set; }
        public String FieldId { get; set; }
        public ItemDescriptor Item { get; set; }
        public string Prompt { get; set; }
        public string Quality { get; set; }
        public Guid SessionId { get; set; }
        public ItemDescriptor WizardId { get; set; }
    }
}
