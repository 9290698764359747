/*
 * Generates a one-sentence description of an image with a chat model and writes it into the item's
 * caption field when that field is empty. GenerateAndPersistIfMissingAsync reads the item's row
 * and checks that it is an image type with a caption field and a blank caption. It then scales the
 * image, sends it to the default agent profile's model and hands the reply to PersistAsync.
 * PersistAsync runs Persist on a worker thread inside system scopes, and Persist reloads the
 * editing view, checks the caption again and saves against the view's revision. Every failure path
 * yields null: exceptions are logged by the outer catch, and refused writes are logged as warnings
 * through NotPersisted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Utils;

namespace Ixrovik.Services
{
    public class ImageDescriptionService
    {
        private readonly ITraceLog _traceLog;
        private readonly IMediaEditor _mediaEditor;

        public ImageDescriptionService(ITraceLog traceLog, IMediaEditor mediaEditor = null)
        {
            _traceLog = traceLog;
            // The resolved editor is kept for the image scaling call, which needs it to produce
            // the base64 image.
            _mediaEditor = NativeAdapterAccess.Resolve<IMediaEditor>(mediaEditor, "Native media editing");
        }

        /// <summary>
        /// Generates a description for an image and persists it to its caption field when
        /// that field is empty. An existing description is returned as it is.
        /// </summary>
        public async Task<string> GenerateAndPersistIfMissingAsync(ContentRef reference)
        {
            // A null reference returns before the try, so the catch block can read
            // reference.ItemId without a null check.
            if (reference == null)
            {
                return null;
            }
            ContentStub row = null;
            try
            {
                row = ContractPublishReads.Describe(reference);
                if (row == null)
                {
                    return null;
                }

                // Only image items get a generated description.
                if (!IsImageType(row))
                {
                    return null;
                }

                var itemId = row.Reference.ItemId;
                var language = row.Reference.Locale;

                var storeId = row.Reference.StoreId;
                // A missing persisted version becomes 0 through GetValueOrDefault, and the caption
                // is then read at version 0.
                int version = ContractPublishReads.PersistedVersionOf(row).GetValueOrDefault();
                string captionField = ContractSearchReads.FieldPlaying(storeId, row.Schema?.TypeKey, ContentFieldRole.Caption);
                if (captionField == null)
                {
                    return null;
                }

                // Get description from the caption field
                string description = ContractSearchReads.FieldValueOf(storeId, itemId, language, version, captionField);
                // Null (no value read) stops here, while an empty or whitespace-only value goes on
                // to generation.
                if (description == null)
                {
                    return null;
                }

                // If already exists and not empty, return it
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }

                // A null locale list counts as having the version. Otherwise the language must
                // appear exactly, by ordinal comparison: with locales "en" and "de", language
                // "en-US" gives false and nothing is generated.
                var locales = ContractItemReads.LocalesOf(storeId, itemId);
                bool hasVersion = locales == null
                    || System.Linq.Enumerable.Contains(locales, language, System.StringComparer.Ordinal);
                // isFallback is always false here and description is already blank, so only
                // hasVersion decides the outcome.
                if (!ImageDescriptionEligibility.ShouldGenerate(hasVersion, false, description))
                {
                    return null;
                }

                // Generate a concise description from the image scaled to 512px
                int width, height;
                // 512 is passed as the target size. The bytes are later labelled as PNG in the
                // data URL regardless of the source format.
                string base64 = ImageSerializer.GetScaledBase64Image(storeId, itemId, out width, out height, 512, _mediaEditor);

                // The user message pairs a text instruction with the image as an inline data URL,
                // in the content-part shape the chat client sends.
                var contentParts = new List<object>
                {
                    new TextChatContent
                    {
                        Type = "text",
                        Text = "Please describe the image concisely in one sentence."
                    },
                    new ImageChatContent
                    {
                        Type = "image_url",
                        ImageUrl = new ChatUrl { Url = $"data:image/png;base64,{base64}" }
                    }
                };

                var messages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "system",
                        Content = "You are a helpful assistant that writes accurate, neutral image descriptions."
                    },
                    new ChatMessage
                    {
                        Role = "user",
                        Content = contentParts
                    }
                };

                // A missing profile, model or client returns null without logging, unlike the
                // exceptions caught below.
                var profile = AiHelper.GetDefaultAgentProfile();
                if (profile == null)
                {
                    return null;
                }
                var model = profile.GetModel();
                if (model == null)
                {
                    return null;
                }

                var client = ChatGptApiClient.Create(model, _traceLog);
                if (client == null)
                {
                    return null;
                }
                var response = await client.GetResponse(model, messages, null, null);
                // The reply is trimmed, and a blank or missing reply returns null so that nothing
                // empty is ever persisted.
                string generatedDescription = response?.Content?.Trim();

                if (string.IsNullOrWhiteSpace(generatedDescription))
                {
                    return null;
                }

                // Persist through the store's contract edit path.
                var backend = ContractPublishReads.Stores?.Resolve(row.Reference);
                return await PersistAsync(backend, row.Reference, captionField, generatedDescription, _traceLog).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The log names the row's Place when the row was read, and the braced item id when
                // the failure happened before or during Describe.
                _traceLog.Error<ImageDescriptionService>($"Failed generating image description for {row?.Place ?? ContentIdFormat.Braced(reference.ItemId)}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Whether the row is an image by its contract type.
        /// </summary>
        internal static bool IsImageType(ContentStub row)
        {
            // Returns false when the store id or type key is missing, so rows without a schema
            // never count as images.
            var storeId = row?.Reference?.StoreId;
            var key = row?.Schema?.TypeKey;
            if (string.IsNullOrEmpty(storeId) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            // The row's type key must equal, by ordinal comparison, the key each well-known image
            // type has in this same store.
            foreach (var imageItem in WellKnownNativeTypes.Images)
            {
                if (string.Equals(key, ContractTypes.KeyOf(storeId, imageItem), System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Persists a generated description through the item's contract edit path: load the
        /// editing view, save the caption field through the store's editor, and report whether
        /// the store wrote it. Null (nothing persisted) unless the description is now stored.
        /// </summary>
        internal static Task<string> PersistAsync(ContentBackend backend, ContentRef reference, string captionField, string description, ITraceLog traceLog)
        {
            // Blank inputs return an already completed null task without logging and without
            // starting a worker thread.
            if (reference == null || string.IsNullOrWhiteSpace(captionField) || string.IsNullOrWhiteSpace(description))
            {
                return Task.FromResult<string>(null);
            }
            if (backend == null)
            {
                traceLog?.Warn<ImageDescriptionService>("No description persisted for " + reference + ": no contract backend serves its store.");
                return Task.FromResult<string>(null);
            }
            // Runs on a worker thread under the system content and operation scopes.
            return Task.Run(() =>
            {
                // Both scopes stay open for the whole synchronous Persist call and are disposed in
                // reverse order when it returns. Exceptions thrown by Persist fault the task and
                // reach the caller's catch block.
                using (SystemContentScope.Enter())
                using (new SystemOperationScope())
                {
                    return Persist(backend, reference, captionField, description, traceLog);
                }
            });
        }

        private static string Persist(ContentBackend backend, ContentRef reference, string captionField, string description, ITraceLog traceLog)
        {
            // Blocking on the load is done on the Task.Run thread, not on the caller's.
            EditingView view = backend.Editable.LoadForEditingAsync(reference, CancellationToken.None).GetAwaiter().GetResult();
            if (view == null)
            {
                return NotPersisted(traceLog, reference, "the store does not serve it for editing");
            }
            var field = view.Field(captionField);
            if (field == null)
            {
                // Missing views and fields are logged and return null instead of throwing.
                return NotPersisted(traceLog, view.Reference, "its view lists no " + captionField + " field (its caption)");
            }
            // Another writer may have beaten us: a caption exists by now - keep it.
            if (!string.IsNullOrWhiteSpace(field.CanonicalValue))
            {
                // The caller then receives this existing caption rather than the generated text.
                return field.CanonicalValue;
            }
            // Saving needs an editable view and a revision, because the revision is sent with the
            // patch so that the store can detect concurrent changes.
            if (!view.CanEdit || view.Revision == null)
            {
                return NotPersisted(traceLog, view.Reference, view.ReadOnlyReason ?? "the view carries no revision");
            }
            if (field.ReadOnlyReason != null)
            {
                return NotPersisted(traceLog, view.Reference, field.ReadOnlyReason);
            }
            // The patch uses the view's own field name, not the captionField string that was used
            // to look it up.
            var outcome = backend.Editable.SaveAsync(
                    view.Reference,
                    FieldPatch.Set(field.Name, description),
                    view.Revision,
                    CancellationToken.None)
                .GetAwaiter().GetResult();
            // Only Succeeded returns the description. A conflict, rejection, partial or uncertain
            // write, or any other answer including null is logged with its reason and yields null.
            return outcome switch
            {
                MutationOutcome.Succeeded => description,
                MutationOutcome.Conflict => NotPersisted(traceLog, view.Reference,
                    "it changed while the description was generated (revision conflict); nothing was written"),
                MutationOutcome.Rejected r => NotPersisted(traceLog, view.Reference, "the store refused it (" + r.Kind + "): " + r.Message),
                MutationOutcome.Partial or MutationOutcome.Uncertain => NotPersisted(traceLog, view.Reference, "the store could not confirm the write (" + outcome.GetType().Name + ")"),
                _ => NotPersisted(traceLog, view.Reference, "the store answered " + (outcome?.GetType().Name ?? "nothing"))
            };
        }

        /// <summary>
        /// Always returns null, so each failure branch can return this call directly.
        /// </summary>
        private static string NotPersisted(ITraceLog traceLog, ContentRef reference, string reason)
        {
            traceLog?.Warn<ImageDescriptionService>("No description persisted for " + reference + ": " + reason + ".");
            return null;
        }
    }
}
