/*
 * Reads a PDF from a content-store media item or from a document uploaded to the current agent,
 * then lists its embedded images or extracts them. Extracted images are saved either as new agent
 * documents or as new media items. ExecuteAsync runs the steps in order: parse and check the
 * arguments, resolve the source with its bytes, confirm it is a PDF, and parse its images into
 * discovery records. It then picks images by selector and asks PdfImagePersistencePlanner for a
 * plan that respects the per-run caps. The media target is resolved and permission-checked before
 * any image is created, and each image is stored separately so that one failure does not stop the
 * others. GetApprovalInfo uses a separate resolution path that reads no bytes to decide, before
 * execution, whether the call needs approval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;
using static Ixrovik.Utils.PdfParser;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent tool with two entry points that share the source-resolution helpers: GetApprovalInfo
    /// checks a call before it runs, and ExecuteAsync does the work. The only state kept between
    /// calls is the injected repository and edit service.
    /// </summary>
    public class ExtractPdfImagesFunction : BaseAgentFunction
    {
        /// <summary>
        /// Most images a single run may persist. The planner applies this cap, and images beyond it
        /// are reported as skipped or over-limit, not stored.
        /// </summary>
        private const int MaxImagesPerRun = 100;
        /// <summary>
        /// Byte budget for all persisted images in one run: 100 × 1024 × 1024 = 104,857,600 bytes.
        /// The planner applies it together with the image-count cap.
        /// </summary>
        private const long MaxTotalImageBytesPerRun = 100L * 1024 * 1024;
        /// <summary>
        /// Caps only the SkippedImages list in the JSON result. SkippedImageCount and
        /// SkippedImageReasons are still computed from the full skipped list.
        /// </summary>
        private const int MaxSkippedImagesInResult = 20;
        /// <summary>
        /// Used for three jobs: loading agent documents as PDF sources, reading document metadata
        /// during approval, and storing extracted images when the destination is the agent document
        /// store.
        /// </summary>
        private readonly IAgentDocumentRepository _documentRepository;
        /// <summary>
        /// Passed to AgentMediaUploads, and used only when images are created as media.
        /// </summary>
        private readonly EditService _editService;

        public ExtractPdfImagesFunction(
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            EditService editService)
            : base(traceLog)
        {
            _editService = editService;
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
        }

        /// <summary>
        /// Name under which the agent calls this tool.
        /// </summary>
        public override string FunctionName => "extract-pdf-images";

        /// <summary>
        /// Text the caller reads alongside the parameter schema. It separates itemId, which is
        /// content or media, from documentId, which is an agent document, because
        /// ResolvePdfSourceAsync tries those two kinds of source in turn.
        /// </summary>
        public override string Description => "Lists or extracts embedded images from a PDF media item or an uploaded agent PDF document, optionally filters them by selector, and stores them in the current agent's document store, or as new media of the content store when saveToMedia is true (or a media folder is named). Agent document IDs are not content item or media ids; pass them as documentId.";

        public override string DefaultFolderName => "Images";

        /// <summary>
        /// Streaming execution is turned off. ExecuteAsync still returns null on incomplete calls,
        /// so it never acts on partial arguments.
        /// </summary>
        public override bool AllowStreamingExecution => false;

        /// <summary>
        /// Approval is asked for in autonomous mode. GetApprovalInfo then decides for each call
        /// whether it is really required.
        /// </summary>
        public override bool RequiresApprovalInAutonomousMode => true;

        /// <summary>
        /// Only language is mandatory. The source may be given as itemId (or ComponentId, which is
        /// not in this schema), as documentId, or both, and ResolvePdfSourceAsync picks between
        /// them.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. The item ID or path of a PDF media item directly, or of a content item whose field references a PDF media item. Do not pass uploaded agent document IDs here; use documentId for those."
                    },
                    ["documentId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. The agent document ID of an uploaded or attached PDF document. This is not a content item or media id."
                    },
                    ["field"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Name or ID of the field on itemId that holds the PDF media reference. Omit if itemId is the PDF media item itself."
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Item language (for example 'en')."
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Item version (0 for latest)."
                    },
                    ["discoveryOnly"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. When true, return discovered image metadata without extracting images."
                    },
                    ["objectReferences"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional. Extract only images whose ObjectReference matches one of these values.",
                        items = new ArrayItems { type = "string" }
                    },
                    ["resourceNames"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional. Extract only images whose PDF resource name matches one of these values.",
                        items = new ArrayItems { type = "string" }
                    },
                    ["pageSelections"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional. Extract only images matching one or more page/image-index pairs from the discovery result.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["pageNumber"] = new GptFunctionParameter
                                {
                                    type = "integer",
                                    description = "1-based page number."
                                },
                                ["imageIndex"] = new GptFunctionParameter
                                {
                                    type = "integer",
                                    description = "1-based image index on that page from the discovery result."
                                }
                            }
                        }
                    },
                    ["targetFolderId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "Optional, and only for a store that keeps its media in folders: the media folder ID (in store) the "
                              + "extracted images are created in as new media; naming it implies saveToMedia. A store that "
                              + "keeps its media without folders takes none."
                    },
                    ["saveToMedia"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. true creates the extracted images as new media of the store; otherwise they are attached to the current agent's document store."
                    },
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "Exact content store identity of the media item(s) and of any new medium, as get-items reports it. "
                              + "Required whenever the call reads or makes a medium of a content store."
                    }
                },
                required = new List<string> { "language" }
            };

            // The schema is built inline, so no await is needed.
            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Sets the label shown for a tool call. It uses the same destination routing as
        /// ExecuteAsync, so the label names where images will actually go. If the arguments do not
        /// parse, the label is left as it is.
        /// </summary>
        public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            var args = ParseFunctionArgs<ExtractPdfImagesArgs>(extendedToolCall.Function.Arguments);
            if (args == null)
            {
                return;
            }

            // Computed before the discovery check, but only used for the extraction labels below.
            var destination = PdfImagePersistenceRouting.DetermineDestination(args.TargetFolderId, args.SaveToMedia ?? false);

            if (args.DiscoveryOnly)
            {
                extendedToolCall.DisplayName = "Discover PDF images";
                return;
            }

            // Any destination string other than "mediaLibrary" is labelled as documents.
            extendedToolCall.DisplayName = string.Equals(destination, "mediaLibrary", StringComparison.Ordinal)
                ? "Extract PDF images to media"
                : "Extract PDF images to documents";
        }

        /// <summary>
        /// Returns null while arguments are incomplete or blank, and an error result for bad
        /// arguments, a missing agent, an unreadable or non-PDF source, or an unusable media place.
        /// Otherwise it returns a JSON summary. Failures for single images land in the skipped list
        /// and do not fail the call.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User? user = null)
        {
            // A partial argument stream is never acted on.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            // ParseFunctionArgs returns null when the text cannot be turned into
            // ExtractPdfImagesArgs, and that becomes an explicit error.
            var parsedArgs = ParseFunctionArgs<ExtractPdfImagesArgs>(args);
            if (parsedArgs == null)
            {
                return new ToolCallResult { Error = "Invalid arguments." };
            }

            // Language is checked even for agent-document sources, because it is passed on to
            // media item resolution and media place resolution.
            if (string.IsNullOrWhiteSpace(parsedArgs.Language))
            {
                return new ToolCallResult { Error = "language is required." };
            }

            var language = parsedArgs.Language;
            // The target folder alone implies saving to media, so a named folder never
            // lands the images in the agent's document store instead.
            var destination = PdfImagePersistenceRouting.DetermineDestination(
                parsedArgs.TargetFolderId,
                parsedArgs.SaveToMedia ?? false);
            // Fails before the PDF is read when the routing helper says this mode needs an agent
            // and the context has none or an agent with an empty Guid id. This avoids parsing a
            // file that could not be stored.
            if (PdfImagePersistenceRouting.RequiresAgentContext(
                    parsedArgs.DiscoveryOnly,
                    parsedArgs.TargetFolderId,
                    parsedArgs.SaveToMedia ?? false) &&
                (context?.Agent == null || context.Agent.Id == Guid.Empty))
            {
                return new ToolCallResult { Error = "Agent context is not available; omit discoveryOnly only when this tool is running inside an agent conversation or save the images as media (saveToMedia)." };
            }

            ResolvedPdfSource source;
            // includeBytes is true here because the parser needs the whole file. Any exception
            // from looking up the source is logged and returned with its message, so the call does
            // not throw.
            try
            {
                source = await ResolvePdfSourceAsync(parsedArgs, context, includeBytes: true);
            }
            catch (Exception ex)
            {
                TraceLog.Error<ExtractPdfImagesFunction>("Error resolving PDF source", ex);
                return new ToolCallResult { Error = $"Failed to read PDF source: {ex.Message}" };
            }

            // Rejects three cases: no source found, an empty blob, or content that is marked as
            // neither a PDF type nor a .pdf file.
            if (!TryValidatePdfSource(source, out var sourceError))
            {
                return new ToolCallResult { Error = sourceError };
            }

            // TryValidatePdfSource has already rejected a null or empty FileContent.
            var pdfBytes = source.FileContent!;
            var pdfFileName = source.FileName;
            // The whole PDF is held in memory and parsed once. Every record below comes from this
            // single ExtractEmbeddedImages pass.
            var parser = new PdfParser(pdfBytes);
            var embeddedImages = parser.ExtractEmbeddedImages();
            var discoveryRecords = PdfImageSelectionHelper.BuildDiscoveryRecords(embeddedImages);
            // Blank selector values and non-positive page pairs are dropped here, before the
            // selection helper sees them.
            var selectionCriteria = BuildSelectionCriteria(parsedArgs);
            var selectedObjectReferences = PdfImageSelectionHelper.GetSelectedObjectReferences(discoveryRecords, selectionCriteria);
            // Keeps discovery order. Every record whose reference is in the selected set is kept,
            // even if several share a reference, and the planner counts such repeats as
            // duplicates.
            var selectedImages = discoveryRecords
                .Where(record => record?.Image != null && selectedObjectReferences.Contains(record.Image.ObjectReference))
                .Select(record => record!.Image)
                .ToList();

            // Maps each object reference, ignoring case, to the first record that has it. Records
            // with a blank reference are left out, so later lookups for them find nothing and fall
            // back to empty resource-name and page lists.
            var discoveryLookup = discoveryRecords
                .Where(record => record?.Image != null && !string.IsNullOrWhiteSpace(record.Image.ObjectReference))
                .GroupBy(record => record!.Image.ObjectReference, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // The planner splits the selected images into persistable ones, each with a file name,
            // and skipped ones under the two caps. It also reports duplicate and over-limit counts
            // and whether the run was truncated.
            var plan = PdfImagePersistencePlanner.BuildPlan(
                pdfFileName,
                selectedImages,
                MaxImagesPerRun,
                MaxTotalImageBytesPerRun);

            var createdImages = new List<ExtractedPdfImageDto>();
            // Skips decided by the planner carry only a reference, pages, filter and reason.
            // Resource names and page/image-index pairs are added from the discovery lookup, so
            // the caller can select those images again by any selector.
            var skippedImages = plan.SkippedImages
                .Select(skip => new SkippedPdfImageDto
                {
                    ObjectReference = skip.ObjectReference,
                    PageNumbers = skip.PageNumbers,
                    ResourceNames = GetResourceNames(discoveryLookup, skip.ObjectReference),
                    PageSelections = GetPageSelections(discoveryLookup, skip.ObjectReference),
                    Filter = skip.Filter,
                    Reason = skip.Reason
                })
                .ToList();

            // The media target is resolved and verified before anything is created,
            // so an unresolvable or forbidden target never leaves new media behind.
            AgentMediaPlace? place = null;
            // The place is resolved even for a discovery-only run. A discovery call that names a
            // folder or sets saveToMedia still fails here if the place cannot be resolved.
            if (string.Equals(destination, "mediaLibrary", StringComparison.Ordinal))
            {
                string? placeError;
                // Resolution and the permission check run inside the scope opened from the call
                // context. The scope is disposed when the block ends, before any upload starts.
                using (ToolExecutionUserScope.Enter(context))
                {
                    place = AgentMediaPlace.Resolve(
                        parsedArgs.Store, parsedArgs.TargetFolderId, "targetFolderId", language, null,
                        out placeError);

                    // A place that resolves but does not allow creation is turned into the same
                    // null-place error path, so no partial upload can follow.
                    if (place != null && !place.MayCreate())
                    {
                        place = null;
                        placeError = "You do not have permission to create media items in the target folder.";
                    }
                }

                if (place == null)
                {
                    return new ToolCallResult { Error = placeError };
                }
            }

            // Discovery-only runs store nothing. Skips produced by the planner are still reported.
            if (!parsedArgs.DiscoveryOnly && plan.PersistableImages.Count > 0)
            {
                foreach (var imagePlan in plan.PersistableImages)
                {
                    // A null reference becomes the empty string, which never matches because blank
                    // references were excluded from the lookup. discoveryRecord is then null, and
                    // the DTOs get empty lists.
                    discoveryLookup.TryGetValue(imagePlan.Image.ObjectReference ?? string.Empty, out var discoveryRecord);
                    // The image's own MIME type is preferred. Otherwise the type is guessed from
                    // the planned file name, and that guess always returns a non-blank value,
                    // octet-stream at the least.
                    var imageContentType = !string.IsNullOrWhiteSpace(imagePlan.Image.MimeType)
                        ? imagePlan.Image.MimeType
                        : GuessMimeTypeFromExtension(Path.GetExtension(imagePlan.FileName));

                    // Each image has its own try block, so a failed upload or insert moves that
                    // image to the skipped list and the loop goes on with the next.
                    try
                    {
                        if (string.Equals(destination, "mediaLibrary", StringComparison.Ordinal))
                        {
                            // For a plan name without an extension, the upload name becomes the
                            // name plus ".jpg", for example "img-4" becomes "img-4.jpg". The
                            // content type chosen above is not changed by this.
                            var fileExt = Path.GetExtension(imagePlan.FileName);
                            var media = await AgentMediaUploads.UploadAsync(
                                _editService, context, user, null,
                                place!,
                                Path.GetFileNameWithoutExtension(imagePlan.FileName),
                                string.IsNullOrWhiteSpace(fileExt) ? imagePlan.FileName + ".jpg" : imagePlan.FileName,
                                string.IsNullOrWhiteSpace(imageContentType) ? GuessMimeTypeFromExtension(fileExt) : imageContentType,
                                imagePlan.Image.ImageBytes, null, false);

                            // Lists are copied, so the result does not share collections with the
                            // parser's image objects.
                            createdImages.Add(new ExtractedPdfImageDto
                            {
                                Destination = destination,
                                MediaItemId = media.BracedId,
                                ItemPath = media.Row?.AddressPath,
                                FileName = imagePlan.FileName,
                                PageNumbers = imagePlan.Image.PageNumbers != null ? new List<int>(imagePlan.Image.PageNumbers) : new List<int>(),
                                ObjectReference = imagePlan.Image.ObjectReference,
                                ResourceNames = discoveryRecord?.Image?.ResourceNames != null
                                    ? new List<string>(discoveryRecord.Image.ResourceNames)
                                    : new List<string>(),
                                PageSelections = CreatePageOccurrenceDtos(discoveryRecord),
                                Filter = imagePlan.Image.TerminalFilter,
                                ContentType = imageContentType,
                                FileSize = imagePlan.Image.ImageBytes?.Length ?? 0
                            });
                        }
                        else
                        {
                            // Throws if the image bytes are empty or the agent context is missing.
                            // The catch below records either case as a skipped image.
                            var document = await CreateImageAgentDocumentAsync(
                                imagePlan.Image.ImageBytes,
                                imagePlan.FileName,
                                imageContentType,
                                context,
                                user);

                            // Only agent documents get an InlineBehavior hint. It is taken from
                            // the content type and the file name.
                            createdImages.Add(new ExtractedPdfImageDto
                            {
                                Destination = destination,
                                DocumentId = document.Id.ToString(),
                                FileName = imagePlan.FileName,
                                PageNumbers = imagePlan.Image.PageNumbers != null ? new List<int>(imagePlan.Image.PageNumbers) : new List<int>(),
                                ObjectReference = imagePlan.Image.ObjectReference,
                                ResourceNames = discoveryRecord?.Image?.ResourceNames != null
                                    ? new List<string>(discoveryRecord.Image.ResourceNames)
                                    : new List<string>(),
                                PageSelections = CreatePageOccurrenceDtos(discoveryRecord),
                                Filter = imagePlan.Image.TerminalFilter,
                                ContentType = imageContentType,
                                InlineBehavior = DetermineInlineBehavior(imageContentType, imagePlan.FileName),
                                FileSize = imagePlan.Image.ImageBytes?.Length ?? 0
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log line names the image reference and the destination. The skip
                        // reason below uses the same "Failed to create media item" prefix for both
                        // destinations.
                        TraceLog.Error<ExtractPdfImagesFunction>(
                            $"Error persisting PDF image {imagePlan.Image.ObjectReference} to {destination}",
                            ex);
                        skippedImages.Add(new SkippedPdfImageDto
                        {
                            ObjectReference = imagePlan.Image.ObjectReference,
                            PageNumbers = imagePlan.Image.PageNumbers != null ? new List<int>(imagePlan.Image.PageNumbers) : new List<int>(),
                            ResourceNames = discoveryRecord?.Image?.ResourceNames != null
                                ? new List<string>(discoveryRecord.Image.ResourceNames)
                                : new List<string>(),
                            PageSelections = CreatePageOccurrenceDtos(discoveryRecord),
                            Filter = imagePlan.Image.TerminalFilter,
                            Reason = $"Failed to create media item: {ex.Message}"
                        });
                    }
                }
            }

            // The helper chooses which discovery records appear in the result. This can depend on
            // discovery mode and on the selected set, and DiscoveryOmitted below reports when some
            // are left out.
            var discoveredImagesForResult = PdfImageSelectionHelper.GetDiscoveryRecordsForResult(discoveryRecords, selectedObjectReferences, parsedArgs.DiscoveryOnly);
            // Counts are grouped by exact reason text and taken over every skip before truncation.
            // A null reason is counted under the empty-string key.
            var failureCounts = skippedImages
                .GroupBy(skip => skip.Reason ?? string.Empty, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // Example: with 35 skips, SkippedImages lists the first 20, while SkippedImageCount
            // stays 35 and the reason counts still add up to 35.
            var skippedImagesForResult = skippedImages.Count > MaxSkippedImagesInResult
                ? skippedImages.Take(MaxSkippedImagesInResult).ToList()
                : skippedImages;

            // The source id goes to SourceDocumentId for agent documents and to SourceItemId for
            // media items, so only one of them is ever set.
            var result = new ExtractPdfImagesResultDto
            {
                SourceType = source.SourceType,
                SourceItemId = string.Equals(source.SourceType, "agentDocument", StringComparison.Ordinal) ? null : source.SourceId,
                SourceDocumentId = string.Equals(source.SourceType, "agentDocument", StringComparison.Ordinal) ? source.SourceId : null,
                SourceItemPath = source.SourcePath,
                FileName = pdfFileName,
                Destination = destination,
                TargetFolderId = place?.FolderId is { } placeFolderId
                    ? Ixrovik.Utils.ContentIdFormat.Braced(placeFolderId) : (string?)null,
                TargetFolderPath = place?.FolderPath,
                DiscoveryOnly = parsedArgs.DiscoveryOnly,
                DiscoveredImageCount = discoveryRecords.Count,
                SupportedImageCount = discoveryRecords.Count(record => IsSupported(record?.Image)),
                SelectedImageCount = selectedImages.Count,
                CreatedImageCount = createdImages.Count,
                SkippedImageCount = skippedImages.Count,
                DuplicateCount = plan.DuplicateCount,
                OverLimitCount = plan.OverLimitCount,
                Truncated = plan.Truncated,
                DiscoveryOmitted = !parsedArgs.DiscoveryOnly && discoveredImagesForResult.Count < discoveryRecords.Count,
                DiscoveredImages = discoveredImagesForResult.Select(record => CreateDiscoveredImageDto(record, selectedObjectReferences.Contains(record.Image.ObjectReference))).ToList(),
                CreatedImages = createdImages,
                SkippedImages = skippedImagesForResult,
                SkippedImageReasons = failureCounts
            };

            // Leaves out nulls and default values, so false flags such as DiscoveryOnly and zero
            // counts do not appear in the JSON. The ShouldSerialize methods on the DTOs leave out
            // empty lists as well.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(result, Formatting.None, settings)
            };
        }

        /// <summary>
        /// Outcome by case: incomplete arguments give Pending, and unparsable arguments or an
        /// unresolved source give Required. Discovery and the agent document store give
        /// NotRequired, as does an unresolvable media place, whose error goes in the summary. A
        /// resolvable media place gives Required with its AllowableScope, and any exception also
        /// gives Required. No bytes are read here.
        /// </summary>
        public override ApprovalInfo? GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate PDF image extraction approval."
                };
            }

            try
            {
                var parsedArgs = ParseFunctionArgs<ExtractPdfImagesArgs>(args);
                if (parsedArgs == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will extract embedded PDF images and create media items.",
                        RiskLevel = "medium"
                    };
                }

                // Discovery needs no approval whatever the destination, because nothing is
                // created. The label falls back to itemId, then to a generic phrase.
                if (parsedArgs.DiscoveryOnly)
                {
                    var discoverySourceLabel = !string.IsNullOrWhiteSpace(parsedArgs.ItemId)
                        ? parsedArgs.ItemId
                        : "the selected PDF";

                    // Resolved without bytes. If resolution fails, the fallback label above stays.
                    var discoverySource = ResolvePdfSourceForApproval(parsedArgs, context);
                    if (discoverySource != null)
                    {
                        discoverySourceLabel = discoverySource.DisplayName;
                    }

                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.NotRequired,
                        Summary = $"This will list discoverable embedded images from '{discoverySourceLabel}' without creating media items.",
                        RiskLevel = "low"
                    };
                }

                var destination = PdfImagePersistenceRouting.DetermineDestination(
                    parsedArgs.TargetFolderId,
                    parsedArgs.SaveToMedia ?? false);

                // If the source cannot be found now, approval is still required instead of assumed
                // safe, because the execution may resolve it differently.
                var source = ResolvePdfSourceForApproval(parsedArgs, context);
                if (source == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will extract embedded PDF images, but the source PDF could not be resolved during approval.",
                        RiskLevel = "medium"
                    };
                }

                // This only changes the wording. Any non-empty selector list makes the summary say
                // "the selected" images.
                var extractionTarget = PdfImageSelectionHelper.HasSelectors(BuildSelectionCriteria(parsedArgs))
                    ? "the selected embedded images"
                    : "embedded images";

                if (string.Equals(destination, "agentDocumentStore", StringComparison.Ordinal))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.NotRequired,
                        Summary = $"This will extract {extractionTarget} from '{source.DisplayName}' and attach them to this agent's document store.",
                        RiskLevel = "low"
                    };
                }

                // Resolved here without the user scope and without the MayCreate check.
                // ExecuteAsync checks permission again before creating anything.
                var place = AgentMediaPlace.Resolve(
                    parsedArgs.Store, parsedArgs.TargetFolderId, "targetFolderId", parsedArgs.Language, null, out var placeError);
                // Nothing can be created with an unresolvable place, so no approval is asked for.
                // The summary carries the error, and ExecuteAsync will fail the same way.
                if (place == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.NotRequired,
                        Summary = placeError
                    };
                }

                var summary = $"This will extract {extractionTarget} from '{source.DisplayName}' and create media items in {place.Description}.";

                // place is non-null at this point. The scope lets an approval be granted for this
                // target.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = summary,
                    RiskLevel = "medium",
                    AllowableScope = place?.AllowableScope
                };
            }
            catch (Exception ex)
            {
                // Any failure while evaluating approval falls back to requiring approval.
                TraceLog.Error<ExtractPdfImagesFunction>("Error evaluating approval for extract-pdf-images", ex);
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will extract embedded PDF images and create media items.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// A Version of null, 0 or less is passed as null; the schema describes 0 as the latest
        /// version. The item id comes from ItemId, or from ComponentId when ItemId is blank.
        /// </summary>
        private static AgentItemRow ResolveMediaItem(ExtractPdfImagesArgs args) =>
            MediaFunctionSupport.ResolveMediaItem(
                args.Store, GetSourceItemId(args), args.Language,
                (args.Version > 0) ? args.Version : null, args.Field);

        /// <summary>
        /// Builds the file name from the media name and its extension, for example "report" and
        /// "pdf" give "report.pdf". The binary's MIME type is preferred, with a guess from the
        /// extension as the fallback. Bytes are read only when includeBytes is set.
        /// </summary>
        private static ResolvedPdfSource? MediaSource(AgentItemRow mediaItem, bool includeBytes)
        {
            var bin = ContractAgentMedia.OpenBinary(mediaItem);
            var ext = ContractAgentMedia.ExtensionOf(mediaItem, bin) ?? string.Empty;
            var fileName = string.IsNullOrWhiteSpace(ext) ? mediaItem.Name : $"{mediaItem.Name}.{ext}";
            var mimeType = !string.IsNullOrWhiteSpace(bin?.MimeType) ? bin!.MimeType! : GuessMimeTypeFromExtension(ext);

            return new ResolvedPdfSource
            {
                SourceType = "mediaItem",
                SourceId = Ixrovik.Utils.ContentIdFormat.Braced(mediaItem.Id),
                SourcePath = mediaItem.Path,
                DisplayName = fileName,
                FileName = fileName,
                ContentType = mimeType,
                FileContent = includeBytes ? ContractAgentMedia.ReadAll(bin) : null
            };
        }

        /// <summary>
        /// A resolvable media item comes first. When itemId resolves to media, documentId is never
        /// looked at.
        /// </summary>
        private async Task<ResolvedPdfSource?> ResolvePdfSourceAsync(ExtractPdfImagesArgs args, AgentFunctionCallContext? context, bool includeBytes)
        {
            if (ResolveMediaItem(args) is { } mediaItem)
            {
                return MediaSource(mediaItem, includeBytes);
            }

            // Reached only when no media item came back. The agent document path then tries
            // documentId, then itemId or ComponentId.
            var agentDocument = await ResolveAgentDocumentAsync(args, context);
            if (agentDocument == null)
            {
                return null;
            }

            return new ResolvedPdfSource
            {
                SourceType = "agentDocument",
                SourceId = agentDocument.Id.ToString(),
                SourcePath = null,
                DisplayName = agentDocument.FileName,
                FileName = agentDocument.FileName,
                ContentType = agentDocument.ContentType,
                FileContent = includeBytes ? agentDocument.FileContent : null
            };
        }

        /// <summary>
        /// Follows the same order as ResolvePdfSourceAsync but never reads bytes. The agent
        /// document branch reads only metadata, synchronously, so FileContent stays null.
        /// </summary>
        private ResolvedPdfSource? ResolvePdfSourceForApproval(ExtractPdfImagesArgs args, AgentFunctionCallContext? context)
        {
            if (ResolveMediaItem(args) is { } mediaItem)
            {
                return MediaSource(mediaItem, includeBytes: false);
            }

            var agentDocument = ResolveAgentDocumentForApproval(args, context);
            if (agentDocument == null)
            {
                return null;
            }

            return new ResolvedPdfSource
            {
                SourceType = "agentDocument",
                SourceId = agentDocument.Id.ToString(),
                SourcePath = null,
                DisplayName = agentDocument.FileName,
                FileName = agentDocument.FileName,
                ContentType = agentDocument.ContentType
            };
        }

        /// <summary>
        /// Returns null when there is no agent, when the id is not a GUID, or when the document
        /// belongs to a different agent. All three cases become the "PDF source not found" error.
        /// </summary>
        private async Task<AgentDocument?> ResolveAgentDocumentAsync(ExtractPdfImagesArgs args, AgentFunctionCallContext? context)
        {
            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            {
                return null;
            }

            // GetAgentDocumentSourceId falls back to itemId, so a GUID passed as itemId that did
            // not resolve as media can still match one of this agent's documents.
            if (!Guid.TryParse(GetAgentDocumentSourceId(args), out var documentId))
            {
                return null;
            }

            var document = await _documentRepository.GetDocumentByIdAsync(documentId);
            return document != null && document.AgentId == context.Agent.Id
                ? document
                : null;
        }

        /// <summary>
        /// Mirrors ResolveAgentDocumentAsync, including the ownership check, but uses the
        /// metadata-only repository call.
        /// </summary>
        private AgentDocument? ResolveAgentDocumentForApproval(ExtractPdfImagesArgs args, AgentFunctionCallContext? context)
        {
            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            {
                return null;
            }

            if (!Guid.TryParse(GetAgentDocumentSourceId(args), out var documentId))
            {
                return null;
            }

            var metadata = _documentRepository.GetDocumentMetadataById(documentId);
            if (metadata == null || metadata.AgentId != context.Agent.Id)
            {
                return null;
            }

            return metadata;
        }

        /// <summary>
        /// ItemId wins, and ComponentId is used only when ItemId is blank. ComponentId can only
        /// arrive through the raw arguments, since the schema does not list it.
        /// </summary>
        private static string? GetSourceItemId(ExtractPdfImagesArgs args)
        {
            if (args == null)
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(args.ItemId)
                ? args.ComponentId
                : args.ItemId;
        }

        /// <summary>
        /// Order of preference: DocumentId first, then ItemId, then ComponentId. Example: with
        /// documentId blank and itemId holding a GUID, that GUID is tried as an agent document id.
        /// </summary>
        private static string? GetAgentDocumentSourceId(ExtractPdfImagesArgs args)
        {
            if (args == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(args.DocumentId))
            {
                return args.DocumentId;
            }

            return string.IsNullOrWhiteSpace(args.ItemId)
                ? args.ComponentId
                : args.ItemId;
        }

        /// <summary>
        /// Checks in order: existence, then non-empty bytes, then PDF type. Either an exact
        /// "application/pdf" content type or a ".pdf" extension in any case is enough, for example
        /// "scan.PDF" marked as octet-stream passes. The bytes themselves are not inspected.
        /// </summary>
        private static bool TryValidatePdfSource(ResolvedPdfSource? source, out string? error)
        {
            error = null;

            if (source == null)
            {
                error = "PDF source not found. Provide itemId for a PDF media or content item, or documentId for a PDF uploaded or attached to this agent. Agent document IDs are not content item or media ids.";
                return false;
            }

            if (source.FileContent == null || source.FileContent.Length == 0)
            {
                error = string.Equals(source.SourceType, "agentDocument", StringComparison.Ordinal)
                    ? "Agent document blob is empty."
                    : "Media item blob is empty.";
                return false;
            }

            var isPdfContentType = string.Equals(source.ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase);
            var isPdfExtension = string.Equals(Path.GetExtension(source.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
            if (!isPdfContentType && !isPdfExtension)
            {
                error = "The selected source is not a PDF.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException on empty bytes or a missing agent. ExecuteAsync catches
        /// it and reports the image as skipped.
        /// </summary>
        private async Task<AgentDocument> CreateImageAgentDocumentAsync(
            byte[]? imageBytes,
            string fileName,
            string contentType,
            AgentFunctionCallContext? context,
            User? user)
        {
            if (imageBytes == null || imageBytes.Length == 0)
            {
                throw new InvalidOperationException("Image bytes were empty.");
            }

            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            {
                throw new InvalidOperationException("Agent context is not available.");
            }

            // Each image gets a fresh GUID, so storing the same image twice makes two documents.
            // The uploader name falls back from the user, to the agent's display name, to "agent".
            var agentDocument = new AgentDocument
            {
                Id = Guid.NewGuid(),
                AgentId = context.Agent.Id,
                FileName = fileName,
                FileSize = imageBytes.Length,
                ContentType = contentType,
                FileContent = imageBytes,
                UploadedBy = user?.Name ?? context.Agent.UserDisplayName ?? "agent",
                UploadedDate = DateTime.UtcNow
            };

            return await _documentRepository.AddDocumentAsync(agentDocument);
        }

        private static string GuessMimeTypeFromExtension(string extension)
        {
            // The leading dot is trimmed and case is ignored, so ".PNG" gives image/png. Null,
            // empty or unknown extensions give application/octet-stream.
            return (extension ?? string.Empty).TrimStart('.').ToLowerInvariant() switch
            {
                "pdf" => "application/pdf",
                "png" => "image/png",
                "jpg" or "jpeg" => "image/jpeg",
                "gif" => "image/gif",
                "webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// An image content type or an image extension gives "inline-image", and content type is
        /// checked first. A PDF type or extension gives "inline-pdf", and everything else gives
        /// "text-extract". For example, octet-stream with "a.png" gives inline-image.
        /// </summary>
        private static string DetermineInlineBehavior(string? contentType, string? fileName)
        {
            var normalizedContentType = contentType?.ToLowerInvariant() ?? string.Empty;
            var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();

            if (normalizedContentType.StartsWith("image/") ||
                extension == ".png" ||
                extension == ".jpg" ||
                extension == ".jpeg" ||
                extension == ".gif" ||
                extension == ".webp")
            {
                return "inline-image";
            }

            if (normalizedContentType == "application/pdf" ||
                normalizedContentType == "application/x-pdf" ||
                extension == ".pdf")
            {
                return "inline-pdf";
            }

            return "text-extract";
        }

        /// <summary>
        /// Tool arguments. DiscoveryOnly defaults to false when left out, while SaveToMedia stays
        /// null and callers read it as false. Version null or 0 or less means the latest item
        /// version.
        /// </summary>
        [PreserveNames]
        public class ExtractPdfImagesArgs
        {
            public string? ItemId { get; set; }
            public string? DocumentId { get; set; }
            public string? ComponentId { get; set; }
            public string? Field { get; set; }
            public string? Language { get; set; }
            public int? Version { get; set; }
            public bool DiscoveryOnly { get; set; }
            public List<string>? ObjectReferences { get; set; }
            public List<string>? ResourceNames { get; set; }
            public List<PageSelectionArg>? PageSelections { get; set; }
            public string? TargetFolderId { get; set; }
            public bool? SaveToMedia { get; set; }
            public string? Store { get; set; }
        }

        /// <summary>
        /// Selector pair. Both values are 1-based, and BuildSelectionCriteria drops any entry with
        /// a zero or negative value.
        /// </summary>
        [PreserveNames]
        public class PageSelectionArg
        {
            public int PageNumber { get; set; }
            public int ImageIndex { get; set; }
        }

        /// <summary>
        /// A page/image-index pair as the result reports it, in the same 1-based form that
        /// pageSelections accepts, so it can be passed back unchanged.
        /// </summary>
        [PreserveNames]
        public class PdfImagePageOccurrenceDto
        {
            public int PageNumber { get; set; }
            public int ImageIndex { get; set; }
        }

        /// <summary>
        /// One discovered image. IsSelected marks whether the current selectors matched it, and
        /// SkipReason comes from the parser for images it could not support.
        /// </summary>
        [PreserveNames]
        public class DiscoveredPdfImageDto
        {
            public string? ObjectReference { get; set; }
            public List<int>? PageNumbers { get; set; }
            public List<string>? ResourceNames { get; set; }
            public List<PdfImagePageOccurrenceDto>? PageSelections { get; set; }
            public string? Filter { get; set; }
            public int OccurrenceCount { get; set; }
            public bool IsSupported { get; set; }
            public string? SkipReason { get; set; }
            public string? FileExtension { get; set; }
            public string? MimeType { get; set; }
            public bool IsSelected { get; set; }

            /// <summary>
            /// Newtonsoft calls ShouldSerialize methods named after a property, so null or empty
            /// lists are left out of the JSON.
            /// </summary>
            public bool ShouldSerializePageNumbers() => PageNumbers != null && PageNumbers.Count > 0;
            public bool ShouldSerializeResourceNames() => ResourceNames != null && ResourceNames.Count > 0;
            public bool ShouldSerializePageSelections() => PageSelections != null && PageSelections.Count > 0;
        }

        /// <summary>
        /// One stored image. MediaItemId and ItemPath are set for media, DocumentId and
        /// InlineBehavior for agent documents, and the null ones are dropped when serializing.
        /// </summary>
        [PreserveNames]
        public class ExtractedPdfImageDto
        {
            public string? Destination { get; set; }
            public string? MediaItemId { get; set; }
            public string? DocumentId { get; set; }
            public string? ItemPath { get; set; }
            public string? FileName { get; set; }
            public List<int>? PageNumbers { get; set; }
            public string? ObjectReference { get; set; }
            public List<string>? ResourceNames { get; set; }
            public List<PdfImagePageOccurrenceDto>? PageSelections { get; set; }
            public string? Filter { get; set; }
            public string? ContentType { get; set; }
            public string? InlineBehavior { get; set; }
            public long FileSize { get; set; }

            public bool ShouldSerializePageNumbers() => PageNumbers != null && PageNumbers.Count > 0;
            public bool ShouldSerializeResourceNames() => ResourceNames != null && ResourceNames.Count > 0;
            public bool ShouldSerializePageSelections() => PageSelections != null && PageSelections.Count > 0;
        }

        /// <summary>
        /// One image not stored, whether because of the plan's caps or duplicates or a failed
        /// store, with its selectors so it can be targeted again.
        /// </summary>
        [PreserveNames]
        public class SkippedPdfImageDto
        {
            public string? ObjectReference { get; set; }
            public List<int>? PageNumbers { get; set; }
            public List<string>? ResourceNames { get; set; }
            public List<PdfImagePageOccurrenceDto>? PageSelections { get; set; }
            public string? Filter { get; set; }
            public string? Reason { get; set; }

            public bool ShouldSerializePageNumbers() => PageNumbers != null && PageNumbers.Count > 0;
            public bool ShouldSerializeResourceNames() => ResourceNames != null && ResourceNames.Count > 0;
            public bool ShouldSerializePageSelections() => PageSelections != null && PageSelections.Count > 0;
        }

        /// <summary>
        /// Top-level result. The counts describe the whole run even when the DiscoveredImages or
        /// SkippedImages lists are shortened.
        /// </summary>
        [PreserveNames]
        public class ExtractPdfImagesResultDto
        {
            public string? SourceType { get; set; }
            public string? SourceItemId { get; set; }
            public string? SourceDocumentId { get; set; }
            public string? SourceItemPath { get; set; }
            public string? FileName { get; set; }
            public string? Destination { get; set; }
            public string? TargetFolderId { get; set; }
            public string? TargetFolderPath { get; set; }
            public bool DiscoveryOnly { get; set; }
            public int DiscoveredImageCount { get; set; }
            public int SupportedImageCount { get; set; }
            public int SelectedImageCount { get; set; }
            public int CreatedImageCount { get; set; }
            public int SkippedImageCount { get; set; }
            public int DuplicateCount { get; set; }
            public int OverLimitCount { get; set; }
            public bool Truncated { get; set; }
            public bool DiscoveryOmitted { get; set; }
            public List<DiscoveredPdfImageDto>? DiscoveredImages { get; set; }
            public List<ExtractedPdfImageDto>? CreatedImages { get; set; }
            public List<SkippedPdfImageDto>? SkippedImages { get; set; }
            public Dictionary<string, int>? SkippedImageReasons { get; set; }

            /// <summary>
            /// Empty collections are left out, in line with the null and default rules used when
            /// serializing.
            /// </summary>
            public bool ShouldSerializeDiscoveredImages() => DiscoveredImages != null && DiscoveredImages.Count > 0;
            public bool ShouldSerializeCreatedImages() => CreatedImages != null && CreatedImages.Count > 0;
            public bool ShouldSerializeSkippedImages() => SkippedImages != null && SkippedImages.Count > 0;
            public bool ShouldSerializeSkippedImageReasons() => SkippedImageReasons != null && SkippedImageReasons.Count > 0;
        }

        /// <summary>
        /// Internal view of either kind of source. FileContent is null on the approval path and
        /// filled only when bytes are requested.
        /// </summary>
        private sealed class ResolvedPdfSource
        {
            public string? SourceType { get; set; }
            public string? SourceId { get; set; }
            public string? SourcePath { get; set; }
            public string? DisplayName { get; set; }
            public string? FileName { get; set; }
            public string? ContentType { get; set; }
            public byte[]? FileContent { get; set; }
        }

        /// <summary>
        /// Trims selector strings and drops blank ones and page pairs with a zero or negative
        /// value. Example: [" 12 0 R ", ""] becomes ["12 0 R"], and a {pageNumber:0, imageIndex:2}
        /// entry is removed. All-empty criteria mean no selectors were given.
        /// </summary>
        private static PdfImageSelectionCriteria BuildSelectionCriteria(ExtractPdfImagesArgs args)
        {
            return new PdfImageSelectionCriteria
            {
                ObjectReferences = (args.ObjectReferences ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .ToList(),
                ResourceNames = (args.ResourceNames ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .ToList(),
                PageSelections = (args.PageSelections ?? new List<PageSelectionArg>())
                    .Where(selection => selection != null && selection.PageNumber > 0 && selection.ImageIndex > 0)
                    .Select(selection => new PdfImagePageSelection
                    {
                        PageNumber = selection.PageNumber,
                        ImageIndex = selection.ImageIndex
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// An image counts as supported only if the parser flagged it and its bytes are non-empty.
        /// This feeds SupportedImageCount and each discovered DTO.
        /// </summary>
        private static bool IsSupported(PdfEmbeddedImage image)
        {
            return image != null && image.IsSupported && image.ImageBytes != null && image.ImageBytes.Length > 0;
        }

        /// <summary>
        /// Tolerates a null record or image by falling back to nulls, empty lists and zero. Lists
        /// are copied from the parser's image.
        /// </summary>
        private static DiscoveredPdfImageDto CreateDiscoveredImageDto(PdfImageDiscoveryRecord record, bool isSelected)
        {
            return new DiscoveredPdfImageDto
            {
                ObjectReference = record?.Image?.ObjectReference,
                PageNumbers = record?.Image?.PageNumbers != null ? new List<int>(record.Image.PageNumbers) : new List<int>(),
                ResourceNames = record?.Image?.ResourceNames != null ? new List<string>(record.Image.ResourceNames) : new List<string>(),
                PageSelections = CreatePageOccurrenceDtos(record),
                Filter = record?.Image?.TerminalFilter,
                OccurrenceCount = record?.Image?.OccurrenceCount ?? 0,
                IsSupported = IsSupported(record?.Image),
                SkipReason = record?.Image?.SkipReason,
                FileExtension = record?.Image?.FileExtension,
                MimeType = record?.Image?.MimeType,
                IsSelected = isSelected
            };
        }

        /// <summary>
        /// Returns a copy of the resource names stored for the reference, or an empty list when the
        /// reference is blank or not in the lookup.
        /// </summary>
        private static List<string> GetResourceNames(Dictionary<string, PdfImageDiscoveryRecord> discoveryLookup, string? objectReference)
        {
            if (string.IsNullOrWhiteSpace(objectReference) || discoveryLookup == null)
            {
                return new List<string>();
            }

            if (!discoveryLookup.TryGetValue(objectReference, out var discoveryRecord) || discoveryRecord?.Image?.ResourceNames == null)
            {
                return new List<string>();
            }

            return new List<string>(discoveryRecord.Image.ResourceNames);
        }

        /// <summary>
        /// Same lookup rules as GetResourceNames, returning the record's page/image-index pairs.
        /// </summary>
        private static List<PdfImagePageOccurrenceDto> GetPageSelections(Dictionary<string, PdfImageDiscoveryRecord> discoveryLookup, string? objectReference)
        {
            if (string.IsNullOrWhiteSpace(objectReference) || discoveryLookup == null)
            {
                return new List<PdfImagePageOccurrenceDto>();
            }

            if (!discoveryLookup.TryGetValue(objectReference, out var discoveryRecord))
            {
                return new List<PdfImagePageOccurrenceDto>();
            }

            return CreatePageOccurrenceDtos(discoveryRecord);
        }

        /// <summary>
        /// Turns the discovery record's page selections into result DTOs. A null record or null
        /// list gives an empty list.
        /// </summary>
        private static List<PdfImagePageOccurrenceDto> CreatePageOccurrenceDtos(PdfImageDiscoveryRecord? record)
        {
            return (record?.PageSelections ?? new List<PdfImagePageSelection>())
                .Select(selection => new PdfImagePageOccurrenceDto
                {
                    PageNumber = selection.PageNumber,
                    ImageIndex = selection.ImageIndex
                })
                .ToList();
        }
    }
}
