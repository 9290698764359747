/*
 * Serves a tool call that extracts text from a PDF held in the Sitecore media library and returns
 * it as indented JSON. ExecuteAsync parses the arguments and asks GetPdfMediaItem to resolve the
 * item from the master database. It then requires the item's Extension field to be pdf before
 * handing it to PdfUtils with the requested character cap. GetPdfMediaItem returns the item itself
 * when it already looks like a media item; otherwise it follows the given field to the media item
 * that field references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.SecurityModel;

namespace Ixrovik.Ai.Functions
{
    public class ReadPdfDocumentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only when the media item is reached through a field on another item.
        /// </summary>
        private readonly SpecialFieldsSupport _specialFieldsSupport;

        public ReadPdfDocumentFunction(SpecialFieldsSupport specialFieldsSupport, ITraceLog traceLog) : base(traceLog)
        {
            _specialFieldsSupport = specialFieldsSupport;
        }

        public override string FunctionName => "read-pdf-document";

        public override string Description =>
            "Reads and extracts text content from a PDF document stored in the Sitecore Media Library";

        public override string DefaultFolderName => "Research";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(
                new GptFunctionParameters
                {
                    properties = new Dictionary<string, GptFunctionParameter>
                    {
                        {
                            "itemId", new GptFunctionParameter
                            {
                                type = "string",
                                description = "The id of the item (or component) containing the PDF or the PDF media item itself."
                            }
                        },
                        {
                            "field", new GptFunctionParameter
                            {
                                type = "string",
                                description = "Optional. The name or ID of the field that contains the PDF file reference. Omit if itemId is the PDF media item directly."
                            }
                        },
                        {
                            "language", new GptFunctionParameter
                            {
                                type = "string",
                                description = "Required. Item language (e.g. 'en')."
                            }
                        },
                        {
                            "version", new GptFunctionParameter
                            {
                                type = "integer",
                                description = "Optional. Item version (0 for latest)."
                            }
                        },
                        {
                            "maxChars", new GptFunctionParameter
                            {
                                type = "integer",
                                description = "Optional. Maximum characters to return (0 for unlimited). Defaults to 50000.",
                                default_value = 50000
                            }
                        }
                    },
                    required = new List<string> { "itemId", "language" }
                });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User user = null)
        {
            // Returns null while the arguments are still streaming.
            if (!isComplete)
            {
                return null;
            }

            // Empty or unparsable arguments also return null, the same as an incomplete call,
            // rather than an error result.
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            var readPdfArgs = ParseFunctionArgs<ReadPdfDocumentArgs>(args);
            if (readPdfArgs == null)
            {
                return null;
            }

            var mediaItem = GetPdfMediaItem(context, readPdfArgs);
            if (mediaItem == null)
            {
                return new ToolCallResult { Error = "PDF media item not found" };
            }

            // A missing Extension field gives null, which fails the check and shows as an empty
            // extension in the message.
            var extension = mediaItem["Extension"]?.ToLower();
            if (extension != "pdf")
            {
                return new ToolCallResult { Error = $"Item is not a PDF file (extension: {extension})" };
            }

            try
            {
                // MaxChars keeps its initializer value of 50000 unless the arguments set it.
                var extractedText = PdfUtils.ExtractTextFromMediaItem((MediaItem)mediaItem, readPdfArgs.MaxChars, TraceLog);

                // Whitespace-only output is treated the same as no text.
                if (string.IsNullOrWhiteSpace(extractedText))
                {
                    return new ToolCallResult { Error = "No text could be extracted from the PDF. The file may be image-based or corrupted." };
                }

                var result = new PdfDocumentResultDto
                {
                    ItemId = mediaItem.ID.ToString(),
                    ItemName = mediaItem.Name,
                    ItemPath = mediaItem.Paths.Path,
                    Extension = extension,
                    Size = mediaItem["Size"],
                    TextLength = extractedText.Length,
                    Text = extractedText
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<ReadPdfDocumentFunction>("Error extracting text from PDF", ex);
                return new ToolCallResult { Error = $"Failed to extract text from PDF: {ex.Message}" };
            }
        }

        /// <summary>
        /// ItemId takes precedence, and ComponentId is used only when ItemId is null or empty.
        /// Lookups always use the master database. A positive version selects that version, while
        /// null, zero or negative selects the latest.
        /// </summary>
        private Item GetPdfMediaItem(AgentFunctionCallContext context, ReadPdfDocumentArgs args)
        {
            var itemId = !string.IsNullOrEmpty(args.ItemId) ? args.ItemId : args.ComponentId;
            var db = Factory.GetDatabase("master");
            var language = Language.Parse(args.Language);
            var version = args.Version != null && args.Version > 0
                ? Sitecore.Data.Version.Parse(args.Version.Value)
                : Sitecore.Data.Version.Latest;

            var item = db.GetItem(itemId, language, version);
            if (item == null) return null;

            // If the item itself is a media item (unversioned or versioned file template), return it directly
            if (item.TemplateID == TemplateIDs.UnversionedFile ||
                item.TemplateID == TemplateIDs.VersionedFile ||
                item.Paths.Path.StartsWith("/sitecore/media library", StringComparison.OrdinalIgnoreCase))
            {
                // The path test also lets through any item under the media library, such as
                // folders; the extension check in ExecuteAsync then rejects anything that is not a
                // PDF.
                return item;
            }

            // Otherwise, get the field and resolve the media item from it
            if (!string.IsNullOrEmpty(args.Field))
            {
                // An unresolved field name or ID ends the lookup with null, which the caller
                // reports as not found.
                var field = GetFieldByNameOrId(item, args.Field);
                if (field == null) return null;

                // Tries reading the reference as a file field first, then as an image field, so a
                // PDF linked from either kind of field resolves.
                var mediaId = _specialFieldsSupport.GetMediaIdFromFileField(field);
                if (mediaId == (ID)null)
                {
                    mediaId = _specialFieldsSupport.GetMediaIdFromImageField(field);
                }
                if (mediaId != (ID)null)
                {
                    // Loaded in the source item's language with no version given, so the media
                    // item's latest version is used, not the requested one.
                    return item.Database.GetItem(mediaId, item.Language);
                }
            }

            // Reached when no field was given and the item is not a media item, or when the field
            // holds no media reference.
            return null;
        }

        /// <summary>
        /// ComponentId is accepted as a fallback for ItemId, although the parameter schema does not
        /// advertise it.
        /// </summary>
        public class ReadPdfDocumentArgs
        {
            public string ItemId { get; set; }
            public string ComponentId { get; set; }
            public string Field { get; set; }
            public string Language { get; set; }
            public int? Version { get; set; }
            public int MaxChars { get; set; } = 50000;
        }
    }
}
