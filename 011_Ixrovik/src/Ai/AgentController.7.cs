/*
 * Serves agent-related HTTP endpoints: an administrator-only usage leaderboard, resolving a media
 * item to a preview address, uploading, listing and deleting documents attached to an agent chat,
 * and reading and saving memory entries. Every action checks IsAuthorized first, and some also go
 * through EnsureAiFeatureAccess. Document and memory actions take the current user's name from
 * _editService. That name is passed to CanAccessAgent, CanManageAgent or the memory service, which
 * decide what the caller may see or change. Most actions catch exceptions, log them through
 * _traceLog and return a JSON error body, while GetMediaUrl answers with an HTTP status and the
 * leaderboard catches nothing itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Agents.Memory;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Returns the heaviest users for one time window together with every profile used in that
        /// window. The window comes from one of four sources: explicit from/to, a year and month, a
        /// year alone, or, with no filter at all, everything up to one day after now. Checks run in
        /// a fixed order: authorization, feature gate, administrator, then parameters. A caller who
        /// is not an administrator therefore gets a 401 before any parameter error is reported.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> RequestUsageLeaderboard(
            int? year = null,
            int? month = null,
            string from = null,
            string to = null,
            string profileIds = null,
            int top = 10)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A non-null result from the gate is returned unchanged; null lets the request
            // continue.
            ActionResult featureGate = EnsureAiFeatureAccess();
            if (featureGate != null)
            {
                return featureGate;
            }

            // Platform-wide consumption data is an administrative read: per-user counts and
            // per-profile totals are only shown to administrators.
            if ((Ixrovik.Security.ContentSubjects.DescribeAmbient()?.IsAdministrator) != true)
            {
                // The caller gets the same 401 as a failed IsAuthorized check; only this log line
                // tells the two cases apart.
                _traceLog.Warn<AgentController>($"User {_editService.GetUser().Name} was denied access to the usage leaderboard (administrator required)");
                return new HttpUnauthorizedResult();
            }

            // A month is only meaningful inside a year, because the month window is built from
            // year.Value.
            if (month.HasValue && !year.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "year is required when month is specified");
            }

            if (month.HasValue && (month.Value < 1 || month.Value > 12))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "month must be between 1 and 12");
            }

            // The year is bounded before it is used to construct the window's DateTime values.
            if (year.HasValue && (year.Value < 2000 || year.Value > 9999))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "year is out of range");
            }

            // A lone from or a lone to also counts as an explicit range; the missing side is
            // filled in later. A month with from/to was already rejected above, so every mix of
            // range and calendar filters ends in a 400.
            bool hasExplicitRange = !string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to);
            if (hasExplicitRange && year.HasValue)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "specify either from/to or year/month");
            }

            DateTime? fromUtc = null;
            DateTime? toUtc = null;
            if (!string.IsNullOrWhiteSpace(from))
            {
                // The parameter name is given in the 400 message so the caller knows which bound
                // failed.
                if (!TryParseUtcInstant(from, out DateTime parsed))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "from is not an ISO 8601 date");
                }
                fromUtc = parsed;
            }

            if (!string.IsNullOrWhiteSpace(to))
            {
                if (!TryParseUtcInstant(to, out DateTime parsed))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "to is not an ISO 8601 date");
                }
                toUtc = parsed;
            }

            // Stays empty when profileIds is blank, and is passed to the service in that state.
            List<Guid> profileFilter = new List<Guid>();
            if (!string.IsNullOrWhiteSpace(profileIds))
            {
                // RemoveEmptyEntries drops the gaps in input such as "a,,b". A whitespace-only
                // part trims to an empty string, fails Guid.TryParse and rejects the whole
                // request.
                foreach (string part in profileIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!Guid.TryParse(part.Trim(), out Guid parsedId))
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "profileIds must be comma-separated GUIDs");
                    }

                    // Duplicates are collapsed, so the 100-id limit below counts distinct ids:
                    // "x,x" counts as one.
                    if (!profileFilter.Contains(parsedId))
                    {
                        profileFilter.Add(parsedId);
                    }
                }

                if (profileFilter.Count > 100)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "at most 100 profileIds are allowed");
                }
            }

            // Clamps top into 1..AutoReviewRequestDiagnosticsLimit. For example, 0 or -5 becomes
            // 1, and any value above the limit becomes the limit.
            top = Math.Max(1, Math.Min(AutoReviewRequestDiagnosticsLimit, top));
            DateTime utcNow = DateTime.UtcNow;
            DateTime windowFrom;
            DateTime windowTo;
            if (hasExplicitRange)
            {
                // An open start becomes DateTime.MinValue and an open end becomes one day past
                // now, so from alone means "from then until now".
                windowFrom = fromUtc ?? DateTime.MinValue;
                windowTo = toUtc ?? utcNow.AddDays(1);
                // Equal bounds are rejected too, since they would describe an empty window.
                if (windowFrom >= windowTo)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "from must be before to");
                }
            }
            else if (year.HasValue && month.HasValue)
            {
                // For month 12 of year Y, the window starts at midnight UTC on 1 December of Y and
                // ends at the first instant of January of Y+1.
                windowFrom = new DateTime(year.Value, month.Value, 1, 0, 0, 0, DateTimeKind.Utc);
                windowTo = windowFrom.AddMonths(1);
            }
            else if (year.HasValue)
            {
                windowFrom = new DateTime(year.Value, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                windowTo = windowFrom.AddYears(1);
            }
            else
            {
                // With no filter the window spans all recorded time up to one day after now.
                windowFrom = DateTime.MinValue;
                windowTo = utcNow.AddDays(1);
            }

            // Both service calls share the same window. Only the user entries are limited by top
            // and profileFilter; the profile list is not narrowed by either.
            List<UserUsageAggregate> entries = await _quotaService.GetUsageLeaderboardAsync(windowFrom, windowTo, top, profileFilter);
            List<UsageLeaderboardProfile> profiles = ToLeaderboardProfiles(await _quotaService.GetLeaderboardProfilesAsync(windowFrom, windowTo));

            // The resolved window is echoed back, so the caller sees the defaults that were
            // applied, such as DateTime.MinValue for an open start.
            return JsonResult(new UsageLeaderboardResponse
            {
                Entries = entries,
                Profiles = profiles,
                From = windowFrom,
                To = windowTo
            });
        }

        /// <summary>
        /// Parses an ISO 8601 instant or bare date into a UTC DateTime.
        /// </summary>
        private static bool TryParseUtcInstant(string value, out DateTime utc)
        {
            // AssumeUniversal reads input without an offset, such as a bare date, as UTC. Input
            // that carries an offset is converted, so 10:00 at +02:00 yields 08:00 UTC. Callers
            // pass only non-blank strings, since Trim would throw on null.
            if (DateTimeOffset.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
            {
                utc = parsed.UtcDateTime;
                return true;
            }

            // On failure the out value is DateTime.MinValue and must not be used.
            utc = default(DateTime);
            return false;
        }

        /// <summary>
        /// Maps the profiles used in the requested range to display names, resolved from the
        /// current provider's profiles. Ids that no longer resolve fall back to the recorded name.
        /// Sorted by display name.
        /// </summary>
        private List<UsageLeaderboardProfile> ToLeaderboardProfiles(List<ProfileUsageEntry> usedProfiles)
        {
            // Drops null profiles and those with an empty Id, and keeps the first profile for each
            // duplicate Id, because ToDictionary would throw on a repeated key. A null result from
            // the provider yields an empty lookup, so every name then falls back to the recorded
            // values.
            Dictionary<Guid, AgentProfile> profiles = (_agentProfileProvider.GetProfiles()?.Where(profile => profile != null && profile.Id != Guid.Empty) ?? Enumerable.Empty<AgentProfile>())
                .GroupBy(profile => profile.Id)
                .ToDictionary(group => group.Key, group => group.First());

            // Orders by DisplayTitle, or by Name when there is no title, ignoring case under the
            // invariant culture.
            return usedProfiles.Select(used =>
            {
                // When the id is not found, profile stays null and Name falls back to the recorded
                // ProfileName, then to the GUID text.
                profiles.TryGetValue(used.ProfileId, out AgentProfile profile);
                // A blank or whitespace title becomes null, so the sort key falls through to Name
                // and clients never receive an empty title.
                string displayTitle = profile?.DisplayTitle;
                return new UsageLeaderboardProfile
                {
                    Id = used.ProfileId,
                    Name = profile?.Name ?? used.ProfileName ?? used.ProfileId.ToString(),
                    DisplayTitle = string.IsNullOrWhiteSpace(displayTitle) ? null : displayTitle
                };
            }).OrderBy(profile => profile.DisplayTitle ?? profile.Name, StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Finds a media item by store name and id, builds a 600x600 preview address using the
        /// current request origin, and returns it with alt text and caption. Unlike the other
        /// actions, failures are reported as HTTP status codes rather than JSON error bodies, and
        /// no feature gate is applied.
        /// </summary>
        [HttpGet]
        public ActionResult GetMediaUrl(string store, string itemId)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                if (string.IsNullOrWhiteSpace(store))
                {
                    return new HttpStatusCodeResult(
                        HttpStatusCode.BadRequest,
                        "store is required: the content store the medium belongs to");
                }

                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return new HttpStatusCodeResult(
                        HttpStatusCode.BadRequest,
                        "itemId is required");
                }

                // Braces are trimmed from both ends, so an unbalanced form with only a leading
                // brace still parses.
                if (!Guid.TryParse(itemId.Trim('{', '}'), out Guid id))
                {
                    return new HttpStatusCodeResult(
                        HttpStatusCode.BadRequest,
                        "Invalid GUID format");
                }

                // An unknown store name yields null and a 404, before any item lookup is tried.
                string storeId = ContractAgentReads.StoreIdNamed(store);
                if (storeId == null)
                {
                    return new HttpNotFoundResult("Store not found");
                }

                AgentItemRow media = ContractAgentReads.ItemById(storeId, id);
                if (media == null)
                {
                    return new HttpNotFoundResult("Media item not found");
                }

                // item refers to the same row object as media.
                AgentItemRow item = media;
                int previewWidth = 600;
                int previewHeight = 600;
                string originOverride = Ixrovik.Hosting.RequestOrigin.Current;
                string url = ContractAgentMedia.PreviewAddressOf(item, new Ixrovik.Content.Contracts.ContentMediaPreviewOptions(
                    width: previewWidth, height: previewHeight, origin: originOverride));

                // An empty preview address gives the same not-found message as a missing item, so
                // callers see a single not-found case.
                if (string.IsNullOrEmpty(url))
                {
                    return new HttpNotFoundResult("Media item not found");
                }

                // When no facts are available, alt and caption fall back to empty strings and are
                // never null in the response.
                Ixrovik.Content.Contracts.ContentMediaFacts mediaFacts = ContractAgentMedia.FactsOf(media);
                string alt = mediaFacts?.AlternateText ?? string.Empty;
                string caption = mediaFacts?.Caption ?? string.Empty;

                return JsonResult(new MediaUrlResponse
                {
                    Url = url,
                    ItemId = id,
                    Alt = alt,
                    Caption = caption
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error resolving media URL: {ex.Message}", ex);
                // The full exception is logged, but only the message after SanitizeErrorMessage is
                // placed in the 500 status description.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Gets the agent or creates it, checks manage rights, checks that the profile allows
        /// uploads, and reads the first posted file up to a size cap. It then extracts text, stores
        /// the document and returns its details. Creating the agent comes before the access check,
        /// so an unknown agentId leaves behind a new agent owned by the caller even when the upload
        /// itself is later rejected.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadDocument(
            Guid agentId,
            Guid? profileId = null)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                ActionResult featureGate = EnsureAiFeatureAccess();
                if (featureGate != null)
                {
                    return featureGate;
                }

                // Ensure agent exists - create if needed
                Models.Agent agent = await _agentRepository.GetAgentAsync(agentId);
                
                if (agent == null)
                {
                    // Create new agent automatically
                    User user = _editService.GetUser();
                    AgentProfile newAgentProfile = null;
                    string profileName = null;
                    // An empty profile GUID is treated the same as no profile. If Load returns
                    // null, the agent still records the ProfileId but has no name and no cost
                    // limit.
                    if (profileId.HasValue && profileId.Value != Guid.Empty)
                    {
                        newAgentProfile = AgentProfile.Load(profileId.Value);
                        profileName = newAgentProfile?.Name;
                    }
                    
                    agent = new Models.Agent
                    {
                        Id = agentId,
                        Name = "New Agent Chat",
                        SessionId = Guid.NewGuid(),
                        UserId = user.Name,
                        UserDisplayName = user.FullName,
                        ProfileId = profileId.HasValue && profileId.Value != Guid.Empty ? profileId : (Guid?)null,
                        ProfileName = profileName,
                        Status = Models.AgentChatStatus.New,
                        CreatedDate = DateTime.UtcNow,
                        UpdatedDate = DateTime.UtcNow,
                        Context = new Models.AgentContextData(),
                        CostLimit = newAgentProfile?.CostLimit,
                        VisibilityModeValue = AgentVisibilityMode.Private
                    };
                    
                    // Later steps use the agent returned by CreateAgentAsync. Preload skills are
                    // applied even when newAgentProfile is null.
                    agent = await _agentRepository.CreateAgentAsync(agent);
                    await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, newAgentProfile);
                }

                // Check access
                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Access denied"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Get profile for validation
                AgentProfile profile = null;
                // The profile is loaded from the agent's stored ProfileId, so existing and newly
                // created agents are validated the same way.
                if (agent.ProfileId.HasValue)
                {
                    profile = AgentProfile.Load(agent.ProfileId.Value);
                }

                // Without a resolvable profile the upload is allowed, and the 10 MB default limit
                // applies.
                if (profile != null && !profile.EnableDocumentUpload)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Document upload to the agent's document store is not enabled on this agent profile"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Get uploaded file
                HttpPostedFileBase file = Request.Files.Count > 0 ? Request.Files[0] : null;
                // Only the first posted file is considered; any further files in the request are
                // ignored.
                if (file == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "No file uploaded"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Validate file size
                int maxSizeMB = profile?.MaxDocumentSizeMB ?? 10;
                // The long literals make the multiplication 64-bit. A 10 MB limit gives 10,485,760
                // bytes, and 4096 MB gives 4,294,967,296 instead of overflowing int.
                long maxSizeBytes = maxSizeMB * 1024L * 1024L;
                // Get actual file size - InputStream.Length may not be reliable with HttpPostedFileBase
                // Read file content first to check actual size
                long actualSize = 0;
                byte[] fileContent;
                using (Stream stream = file.InputStream)
                {
                    // Read in chunks and stop as soon as the size limit is exceeded
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Reads in 80 KB chunks and checks the limit before copying each chunk, so
                        // at most maxSizeBytes ever sits in memory. With 10 MB, 128 full chunks
                        // reach exactly 10,485,760 bytes and are accepted; one more byte is
                        // rejected. Returning early still disposes both streams through their
                        // using blocks.
                        byte[] buffer = new byte[81920]; // 80KB buffer
                        int bytesRead;
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            actualSize += bytesRead;
                            if (actualSize > maxSizeBytes)
                            {
                                return Json(new ErrorResponse
                                {
                                    Success = false,
                                    Error = $"File size exceeds maximum allowed size of {maxSizeMB} MB"
                                }, JsonRequestBehavior.AllowGet);
                            }
                            ms.Write(buffer, 0, bytesRead);
                        }
                        fileContent = ms.ToArray();
                    }
                }

                // Empty files are detected only after reading, since the declared length is not
                // used.
                if (actualSize <= 0)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Uploaded file is empty"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Extraction works on the in-memory bytes, guided by the content type and file
                // name that the client supplied.
                string extractedText = await _textExtractor.ExtractTextAsync(
                    fileContent,
                    file.ContentType,
                    file.FileName);

                // Create document entity
                AgentDocument document = new AgentDocument
                {
                    Id = Guid.NewGuid(),
                    AgentId = agentId,
                    FileName = file.FileName,
                    FileSize = actualSize, // Use actual size read from stream (InputStream.Length may not be reliable)
                    ContentType = file.ContentType,
                    FileContent = fileContent,
                    ExtractedText = extractedText,
                    UploadedBy = userName,
                    UploadedDate = DateTime.UtcNow
                };

                // Save document
                await _documentRepository.AddDocumentAsync(document);

                // The response includes ExtractedText but not the raw bytes. Source, Title,
                // UpdatedDate and Revision hold whatever the new entity has by default, since none
                // is set here.
                return JsonResult(new DocumentResponse
                {
                    Success = true,
                    Document = new DocumentDto
                    {
                        Id = document.Id,
                        AgentId = document.AgentId,
                        FileName = document.FileName,
                        FileSize = document.FileSize,
                        ContentType = document.ContentType,
                        ExtractedText = document.ExtractedText,
                        UploadedBy = document.UploadedBy,
                        UploadedDate = document.UploadedDate,
                        Source = document.Source,
                        Title = document.Title,
                        UpdatedDate = document.UpdatedDate,
                        Revision = document.Revision
                    }
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error uploading document for agent {agentId}", ex);
                // Errors are returned as a JSON body with Success false and the exception message,
                // not as an HTTP error status.
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Lists a chat's documents, which needs only read access (CanAccessAgent), whereas upload
        /// and delete need CanManageAgent. An unknown agent gets its own "Agent not found" error
        /// instead of access denied.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetDocuments(Guid agentId)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Models.Agent agent = await _agentRepository.GetAgentAsync(agentId);
                if (agent == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Agent not found"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Check access
                string userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Access denied"
                    }, JsonRequestBehavior.AllowGet);
                }

                List<AgentDocument> documents = await _documentRepository.GetDocumentMetadataForAgentAsync(agentId);
                
                // The list DTOs carry metadata only and leave ExtractedText unset, unlike the
                // upload response.
                List<DocumentDto> dtos = documents.Select(d => new DocumentDto
                {
                    Id = d.Id,
                    AgentId = d.AgentId,
                    FileName = d.FileName,
                    FileSize = d.FileSize,
                    ContentType = d.ContentType,
                    UploadedBy = d.UploadedBy,
                    UploadedDate = d.UploadedDate,
                    Source = d.Source,
                    Title = d.Title,
                    UpdatedDate = d.UpdatedDate,
                    Revision = d.Revision
                }).ToList();

                return JsonResult(new DocumentListResponse
                {
                    Success = true,
                    Documents = dtos
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error listing documents for agent {agentId}", ex);
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Deletes one document after checking manage rights on the agent that owns it. A missing
        /// document has a distinct error, but a missing owning agent is reported as access denied,
        /// the same as lacking rights.
        /// </summary>
        [HttpDelete]
        public async Task<ActionResult> DeleteDocument(Guid documentId)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                AgentDocument document = await _documentRepository.GetDocumentByIdAsync(documentId);
                if (document == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Document not found"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Check access to agent
                Models.Agent agent = await _agentRepository.GetAgentAsync(document.AgentId);
                string userName = _editService.GetUser().Name;
                if (agent == null || !await CanManageAgent(agent, userName))
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Access denied"
                    }, JsonRequestBehavior.AllowGet);
                }

                await _documentRepository.DeleteDocumentAsync(documentId);

                return JsonResult(new SuccessResponse
                {
                    Success = true
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error deleting document {documentId}", ex);
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        #region Memories

        /// <summary>
        /// Returns the current user's memory entries for one profile. The profileId is passed
        /// straight to the service, which decides what matches.
        /// </summary>
        [HttpGet]
        public ActionResult GetMemories(Guid profileId)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                string userName = _editService.GetUser().Name;
                List<AgentMemoryEntry> entries = _agentMemoryService.GetEntries(userName, profileId);
                return JsonResult(new AgentMemoryListResponse {
                    Success = true,
                    Memories = entries.Select(ToMemoryDto).ToList()
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error listing memories for profile {profileId}", ex);
                return Json(new ErrorResponse { Success = false, Error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Pages the current user's personal entries with skip and take. TotalCount comes from a
        /// separate count call, so it covers all personal entries, not just this page. CanWrite is
        /// always true for a user's own entries.
        /// </summary>
        [HttpGet]
        public ActionResult ListMyMemories(int skip = 0, int take = 100)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                string userName = _editService.GetUser().Name;
                List<AgentMemoryEntry> entries = _agentMemoryService.GetPersonalEntries(userName, skip, take);
                return JsonResult(new AgentMemoryListResponse
                {
                    Success = true,
                    Memories = entries.Select(ToMemoryDto).ToList(),
                    TotalCount = _agentMemoryService.CountPersonalEntries(userName),
                    CanWrite = true
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error listing personal memories", ex);
                return Json(new ErrorResponse { Success = false, Error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns guidance entries for a content scope. includeInherited selects
        /// GetSubtreeEntries, which includes inherited entries, instead of entries stored on that
        /// scope alone. ScopePaths from the result is passed into each DTO, and TotalCount is
        /// simply the number returned, since this call is not paged.
        /// </summary>
        [HttpGet]
        public ActionResult GetSubtreeMemories(
            Guid scopeId,
            bool includeInherited = false,
            string language = null,
            string scopeStore = null,
            int? version = null)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                // GetUser()?.Name lets a missing user reach the service as a null name instead of
                // throwing here.
                MemoryAccessContext context = new MemoryAccessContext(_editService.GetUser()?.Name, scopeId, scopeStore, language, version);
                SubtreeMemoryResult guidance = includeInherited
                    ? _agentMemoryService.GetSubtreeEntries(context)
                    : _agentMemoryService.GetEntriesForScope(context);
                return JsonResult(new AgentMemoryListResponse
                {
                    Success = true,
                    Memories = guidance.Entries
                        .Select(entry => ToMemoryDto(entry, guidance.ScopePaths))
                        .ToList(),
                    TotalCount = guidance.Entries.Count,
                    CanWrite = _agentMemoryService.CanWriteScope(context)
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error listing content guidance for scope {scopeId}", ex);
                return Json(new ErrorResponse { Success = false, Error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Pages the content scopes that hold guidance entries, optionally filtered by a query,
        /// store and language. Guid.Empty is given as the scope, so the context does not point at
        /// any one item. ScopeStore in each DTO is the request's value, not one read from the scope
        /// info.
        /// </summary>
        [HttpGet]
        public ActionResult ListSubtreeMemoryScopes(int skip = 0, int take = 50, string query = null, string scopeStore = null, string language = null)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                MemoryAccessContext context = new MemoryAccessContext(_editService.GetUser()?.Name, Guid.Empty, scopeStore, language);
                List<SubtreeMemoryScopeInfo> scopes = _agentMemoryService.GetSubtreeScopes(context, skip, take, query);
                return JsonResult(new AgentMemoryScopeListResponse
                {
                    Success = true,
                    Scopes = scopes.Select(scope => new AgentMemoryScopeDto
                    {
                        ScopeId = scope.ScopeId,
                        ScopeStore = scopeStore,
                        Name = scope.Name,
                        Path = scope.Path,
                        EntryCount = scope.EntryCount,
                        CanWrite = scope.CanWrite
                    }).ToList()
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error listing content guidance scopes", ex);
                return Json(new ErrorResponse { Success = false, Error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Adds or updates either a personal entry or a subtree entry. For an existing entry the
        /// kind comes from the stored entry through GetEntryScope, so sending a ScopeId cannot turn
        /// a personal entry into a subtree entry. For a new entry, a non-empty ScopeId selects
        /// subtree and otherwise the entry is personal.
        /// </summary>
        [HttpPost]
        public ActionResult SaveMemory([JsonModelBinder] SaveMemoryRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                if (request == null)
                {
                    return Json(new ErrorResponse { Success = false, Error = "Request body is required" }, JsonRequestBehavior.AllowGet);
                }

                string userName = _editService.GetUser().Name;
                // An empty GUID Id is treated as a new entry rather than an update.
                Guid? entryId = (request.Id.HasValue && request.Id.Value != Guid.Empty) ? request.Id : null;
                AgentMemoryScope? scope = entryId.HasValue
                    ? _agentMemoryService.GetEntryScope(entryId.Value, out _)
                    : (request.ScopeId.HasValue && request.ScopeId.Value != Guid.Empty ? AgentMemoryScope.Subtree : AgentMemoryScope.Personal);

                AgentMemoryWriteResult result;
                // A null scope from GetEntryScope does not equal Subtree, so that case takes the
                // personal branch.
                if (scope == AgentMemoryScope.Subtree)
                {
                    // A missing ScopeId becomes Guid.Empty, and the language, version and store
                    // fields travel with the context to the service.
                    MemoryAccessContext context = new MemoryAccessContext(
                        userName,
                        request.ScopeId ?? Guid.Empty,
                        request.ScopeStore,
                        request.Language,
                        request.Version);
                    result = entryId.HasValue
                        ? _agentMemoryService.UpdateSubtreeEntry(context, entryId.Value, request.Title, request.Content, request.EntryLanguages, request.LoadMode)
                        : _agentMemoryService.AddSubtreeEntry(context, request.Title, request.Content, request.EntryLanguages, request.LoadMode);
                }
                else
                {
                // The personal branch ignores ScopeId, EntryLanguages and Version. ProfileId is
                // used only when adding, and both calls pass false for the same boolean argument.
                result = entryId.HasValue
                    ? _agentMemoryService.UpdateEntry(userName, entryId.Value, request.Title, request.Content, false, request.LoadMode)
                    : _agentMemoryService.AddEntry(userName, request.ProfileId, request.Title, request.Content, false, loadMode: request.LoadMode);
                }

                // Validation and permission failures reported by the service come back as a JSON
                // error carrying the service's own message.
                if (!result.Success)
                {
                    return Json(new ErrorResponse { Success = false, Error = result.Error }, JsonRequestBehavior.AllowGet);
                }

                return JsonResult(new AgentMemorySaveResponse { Success = true, Memory = ToMemoryDto(result.Entry) });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error saving memory entry", ex);
                return Json(new ErrorResponse { Success = false, Error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        #endregion
    }
}
