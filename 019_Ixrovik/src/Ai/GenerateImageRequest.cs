/*
 * Carries the inputs for an image generation request: page, field and item references, the prompt
 * text, a quality setting, a session id and a wizard descriptor.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Request to generate an image.
    /// </summary>
    public class GenerateImageRequest
    {
        public ItemDescriptor PageItem { get; set; }
        public string FieldId { get; set; }
        public ItemDescriptor Item { get; set; }
        public string Prompt { get; set; }
        public string Quality { get; set; }
        public Guid SessionId { get; set; }
        public ItemDescriptor WizardId { get; set; }
    }
}
