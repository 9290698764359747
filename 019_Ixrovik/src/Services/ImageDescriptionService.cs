/*
 * Fills in the Description field of Sitecore image items by asking the default agent profile's
 * chat model to describe the image. The image is scaled, base64-encoded and sent as a data URL
 * along with a one-sentence instruction. The trimmed reply is written back to the item and
 * returned. Any missing piece along the way yields null, and exceptions are logged and also yield
 * null.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Sitecore.Data.Items;
using Sitecore.Data;
using Sitecore;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Services
{
    public class ImageDescriptionService
    {
        private readonly ITraceLog _traceLog;

        public ImageDescriptionService(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public async Task<string> GenerateAndPersistIfMissingAsync(Item itemInLanguage)
        {
            if (itemInLanguage == null) return null;

            try
            {
                // Only the unversioned and versioned image templates qualify; any other template
                // returns null without touching the item.
                if (itemInLanguage.TemplateID != Sitecore.TemplateIDs.UnversionedImage && itemInLanguage.TemplateID != Sitecore.TemplateIDs.VersionedImage)
                    return null;

                string existing = itemInLanguage["Description"];
                // A non-blank existing description skips the model call and is returned unchanged,
                // so a description is only generated while the field is blank.
                if (!string.IsNullOrWhiteSpace(existing)) return existing;

                var mediaItem = new Sitecore.Data.Items.MediaItem(itemInLanguage);
                var base64 = ImageSerializer.GetScaledBase64Image(mediaItem, 512);

                // The user message mixes a text part and an image part; the data URL always
                // declares image/jpeg for the encoded bytes.
                var messageContents = new List<object>
                {
                    new TextChatContent { Type = "text", Text = "Please describe the image concisely in one sentence." },
                    new ImageChatContent { Type = "image_url", ImageUrl = new ChatUrl { Url = "data:image/jpeg;base64," + base64 } }
                };

                var messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = "system", Content = "You are a helpful assistant that writes accurate, neutral image descriptions."},
                    new ChatMessage { Role = "user", Content = messageContents }
                };

                var profile = AiHelper.GetDefaultAgentProfile();
                if (profile == null) return null;

                var modelItem = profile.GetModelItem();
                if (modelItem == null) return null;
                var aiModel = AiModel.FromItem(modelItem);
                var aiClient = ChatGptApiClient.Create(aiModel, _traceLog, modelItem?.Database);
                if (aiClient == null) return null;

                var response = await aiClient.GetResponse(aiModel, messages);
                var description = response?.Content?.Trim();
                if (string.IsNullOrWhiteSpace(description)) return null;

                // The generated text is saved only after a non-blank reply, inside a
                // SmartEditContext scope that ends right after the assignment.
                using (new SmartEditContext(itemInLanguage, true))
                {
                    itemInLanguage["Description"] = description;
                }

                return description;
            }
            catch (System.Exception ex)
            {
                _traceLog.Error<ImageDescriptionService>("Failed generating image description for " + itemInLanguage?.Paths?.FullPath + ": " + ex);
                return null;
            }
        }
    }
}
