using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.DynamicRenderings;
using Ixrovik.Operations;

namespace Ixrovik.Renderings;

/// <summary>
/// The authoring UI's endpoints for dynamic renderings: the sealed preview token
/// of a page, the code of one rendering, the AI check upon it, and the approval
/// decision.
///
/// The caller rules, stated fail-closed:
/// - a caller carrying a preview token is refused on every action, and every
///   other caller must be signed in;
/// - the preview token, the source and the check are for reviewers only:
///   administrators, and in a sandbox its owner;
/// - approving and revoking are administrator only.
/// </summary>
public class DynamicRenderingsController : BaseController
{
    private const int MaxIds = 100;
    private readonly IContentExtensions _extensions;
    private readonly RenderingAiCheckService _checks;

    public DynamicRenderingsController(IContentExtensions extensions, RenderingAiCheckService checks)
    {
        _extensions = extensions;
        _checks = checks;
    }

    /// <summary>
    /// A sealed preview token for a pinned page, and the host relative URL
    /// prefix of the proxied preview it opens.
    /// </summary>
    [HttpGet]
    public ActionResult PreviewToken(string store, string item, string language, int? version)
    {
        // The caller and the store are refused before the extension is looked up, so an unsigned
        // or token-bearing caller learns nothing about which stores carry dynamic renderings.
        var refusal = RefuseCaller() ?? RefuseStore(store);
        if (refusal != null) return refusal;
        var extension = ExtensionOf(store);
        if (extension is null)
            return ErrorResult(HttpStatusCode.Conflict, "Dynamic renderings are not available for this content store.");
        // PageRef has already refused a null or non-positive version, so version.Value below
        // cannot throw.
        var page = PageRef(Stores, store, item, language, version, out var refuseMessage);
        if (page is null) return ErrorResult(HttpStatusCode.BadRequest, refuseMessage);
        // The reviewer rule depends on the page's tenant, so it can only be applied once the page
        // is resolved.
        refusal = RefuseReviewer(extension, page);
        if (refusal != null) return refusal;
        var target = extension.PreviewTargetOf(page);
        // A target without a subject or host name is refused like an explicit refusal, because
        // Encode would throw on an empty subject and the prefix needs the host.
        if (target?.Refusal != null || string.IsNullOrEmpty(target?.Subject) || string.IsNullOrEmpty(target.HostName))
        {
            return ErrorResult(HttpStatusCode.BadRequest,
                target?.Refusal ?? "No proxied rendering host serves this page.");
        }
        // Mint stamps the expiry on this payload; a secret that is missing or a field that is too
        // long comes back as a message rather than an exception.
        if (PreviewTokenService.Mint(new PreviewTokenPayload
            {
                Page = page.ItemId.ToString("D"),
                Language = page.Locale,
                Version = version.Value,
                Store = store,
                HostName = target.HostName,
                Subject = target.Subject
            }, out var minted) is not { } token)
        {
            return ErrorResult(HttpStatusCode.BadRequest, minted);
        }
        return NoStore(new PreviewTokenResponse
        {
            Token = token,
            Prefix = "/ixrovik/preview/" + token + "/" + target.HostName,
            ExpiresInSeconds = (int)PreviewTokenService.Lifetime.TotalSeconds
        });
    }

    /// <summary>The rendering's source, its hashes and its approval state.</summary>
    [HttpGet]
    public ActionResult Source(string store, string id)
    {
        var refusal = RefuseCaller() ?? RefuseStore(store);
        if (refusal != null) return refusal;
        var extension = ExtensionOf(store);
        if (extension is null)
            return ErrorResult(HttpStatusCode.Conflict, "Dynamic renderings are not available for this content store.");
        var rendering = RenderingRef(Stores, store, id, null);
        // SourceOf runs before the reviewer check; whether the rendering exists and whether it may
        // be read give different answers.
        if (rendering is null || extension.SourceOf(rendering) is not { } source)
            return ErrorResult(HttpStatusCode.NotFound, "Rendering not found");
        refusal = RefuseReviewer(extension, rendering);
        if (refusal != null) return refusal;
        var state = RenderingStateResponse.From(source.State);
        return NoStore(new RenderingSourceResponse
        {
            Id = state.Id,
            Name = state.Name,
            Kind = state.Kind,
            Path = state.Path,
            HasClientCode = state.HasClientCode,
            Hash = state.Hash,
            Approved = state.Approved,
            ChangedSinceApproval = state.ChangedSinceApproval,
            ApprovedBy = state.ApprovedBy,
            ApprovedAt = state.ApprovedAt,
            Sandbox = state.Sandbox,
            Code = source.Code,
            ClientCode = source.State.HasClientCode ? source.ClientCode : null,
        });
    }

    /// <summary>The AI check's answer on the code's current hash, or a re-run of it.</summary>
    [HttpPost]
    public async Task<ActionResult> Check([JsonModelBinder] RenderingCheckRequest request)
    {
        // request may be null here; RefuseStore then refuses a null store, so request is not null
        // on any later line.
        var refusal = RefuseCaller() ?? RefuseStore(request?.Store);
        if (refusal != null) return refusal;
        var extension = ExtensionOf(request.Store);
        if (extension is null)
            return ErrorResult(HttpStatusCode.Conflict, "Dynamic renderings are not available for this content store.");
        var rendering = RenderingRef(Stores, request.Store, request.Id, null);
        if (rendering is null || extension.SourceOf(rendering) is not { } source)
            return ErrorResult(HttpStatusCode.NotFound, "Rendering not found");
        refusal = RefuseReviewer(extension, rendering);
        if (refusal != null) return refusal;
        var approval = source.State.Approval;
        // A rendering in a sandbox is never approvable, so it is not checked.
        if (approval.Sandbox)
        {
            return NoStore(new RenderingAiCheckResponse
            {
                Status = "unavailable",
                Hash = approval.CurrentHash,
                Message = "Renderings in a sandbox cannot be approved, so they are not checked by AI."
            });
        }
        // Only an administrator can force a re-run; anyone else's Rerun flag is ignored and the
        // stored answer on this hash is returned.
        var outcome = await _checks.GetOrRunAsync(source, approval.CurrentHash, AmbientUser.UserName,
            request.Rerun && IsAmbientAdministrator());
        var response = new RenderingAiCheckResponse
        {
            Status = outcome.Status switch
            {
                RenderingAiCheckStatus.Checked => "checked",
                RenderingAiCheckStatus.Unavailable => "unavailable",
                _ => "failed",
            },
            Hash = approval.CurrentHash,
            Blocks = outcome.Blocks,
            Message = outcome.Message,
        };
        if (outcome.Check is { } check)
        {
            response.Summary = check.Report?.Summary;
            response.Findings = check.Report?.Findings ?? new List<RenderingAiCheckFinding>();
            response.Model = check.ModelName;
            response.CheckedAt = check.CheckedAtUtc;
        }
        // Overrides recorded on this hash go along with a check, and with a failed one.
        if (outcome.Check != null || outcome.Status == RenderingAiCheckStatus.Failed)
            response.Overrides = await ReadOverridesAsync(approval.CurrentHash);
        return NoStore(response);
    }

    /// <summary>
    /// Approves the current code; where the AI check blocks it, only with a
    /// reason to override the check, which is recorded.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Approve([JsonModelBinder] RenderingApprovalRequest request)
    {
        // RefuseDecision either returns a refusal or sets both out values to non-null, so they are
        // dereferenced without checks.
        var refusal = RefuseDecision(request, out var extension, out var rendering);
        if (refusal != null) return refusal;
        var source = extension.SourceOf(rendering);
        var approval = source?.State.Approval;
        // The AI gate applies only to a non-sandbox, not yet approved rendering whose current hash
        // equals the hash given; otherwise the decision passes straight to extension.Approve,
        // which makes the final call.
        if (approval is { Sandbox: false, Approved: false } && string.Equals(approval.CurrentHash, request.Hash, System.StringComparison.Ordinal))
        {
            var approvedBy = AmbientUser.UserName;
            // Approval never forces a re-run; it reuses the check stored on this hash, or runs one
            // if there is none.
            var outcome = await _checks.GetOrRunAsync(source, approval.CurrentHash, approvedBy, false);
            if (outcome.Blocks)
            {
                // A reason made of white space only counts as missing.
                var reason = request.OverrideReason?.Trim();
                if (string.IsNullOrEmpty(reason))
                {
                    return RefusedApproval(HttpStatusCode.UnprocessableEntity,
                        outcome.Status == RenderingAiCheckStatus.Failed
                            ? "The AI check could not check this code (" + outcome.Message + ") Give a reason to approve it anyway."
                            : "The AI check found high-severity problems in this code. Give a reason to approve it anyway.");
                }
                // The override is recorded before Approve is called, so an approval that the store
                // then refuses still leaves the recorded reason.
                await _checks.RecordOverrideAsync(approval.CurrentHash, source.State.Id, approvedBy, reason, outcome.BlockingFindings());
            }
        }

        // A null hash is passed as empty so that the store compares it and refuses it instead of
        // throwing.
        return DecisionResult(extension.Approve(rendering, request.Hash ?? string.Empty));
    }

    /// <summary>Revokes the approval of a rendering.</summary>
    [HttpPost]
    public ActionResult Revoke([JsonModelBinder] RenderingApprovalRequest request)
    {
        return RefuseDecision(request, out var extension, out var rendering)
               ?? DecisionResult(extension.Revoke(rendering));
    }

    /// <summary>
    /// What the authoring UI shows for a pinned page: whether its store carries dynamic
    /// renderings, whether the caller may review and approve their code there, and the approval
    /// state of the page's renderings named in <paramref name="ids"/> (comma separated, at most
    /// <see cref="MaxIds"/>). A store without dynamic renderings answers Available false with the
    /// reason rather than an error, so the UI can simply hide the feature.
    /// </summary>
    [HttpGet]
    public ActionResult PageState(string store, string item, string language, int? version, string ids)
    {
        var refusal = RefuseCaller() ?? RefuseStore(store);
        if (refusal != null) return refusal;
        var extension = ExtensionOf(store);
        if (extension is null)
        {
            return NoStore(new RenderingPageStateResponse
            {
                Available = false,
                Reason = "Dynamic renderings are not available for this content store."
            });
        }
        var page = PageRef(Stores, store, item, language, version, out var refuseMessage);
        if (page is null) return ErrorResult(HttpStatusCode.BadRequest, refuseMessage);

        var renderingIds = (ids ?? string.Empty)
            .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim())
            .Where(id => id.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (renderingIds.Count > MaxIds)
            return ErrorResult(HttpStatusCode.BadRequest, $"At most {MaxIds} renderings per request.");

        var response = new RenderingPageStateResponse
        {
            Available = true,
            CanReview = CanReview(extension.TenantOf(page)),
            // Approving and revoking are administrator only.
            CanApprove = IsAmbientAdministrator()
        };
        foreach (var id in renderingIds)
        {
            // Ids that do not name a rendering of this store are left out of the answer.
            var rendering = RenderingRef(Stores, store, id, null);
            if (rendering is null || extension.StateOf(rendering) is not { } state)
                continue;
            response.Renderings.Add(RenderingStateResponse.From(state));
        }
        return NoStore(response);
    }

    /// <summary>Refuses callers with a preview token and callers not signed in.</summary>
    private ActionResult? RefuseCaller()
    {
        // The token check comes first, so that a request carrying a preview token is refused even
        // when the user is also signed in.
        if (PreviewTokenService.Current != null)
            return ErrorResult(HttpStatusCode.Forbidden, "Not with a preview token.");
        if (!IsAuthorized())
            return ErrorResult(HttpStatusCode.Unauthorized, "Sign in");
        return null;
    }

    /// <summary>Refuses callers that may not review the code of the item's tenant.</summary>
    private ActionResult? RefuseReviewer(IDynamicRenderingsExtension extension, ContentRef item)
    {
        if (!CanReview(extension.TenantOf(item)))
            return ErrorResult(HttpStatusCode.Forbidden, "Only administrators, and in a sandbox its owner, review rendering code.");
        return null;
    }

    private static bool CanReview(DynamicRenderingTenant? tenant) =>
        ReviewPolicy.CanReview(IsAmbientAdministrator(), tenant?.IsSandbox ?? false, tenant?.Owner, AmbientUser.UserName);

    /// <summary>Resolves the shared refusals of the two decision actions.</summary>
    private ActionResult? RefuseDecision(RenderingApprovalRequest request,
        out IDynamicRenderingsExtension? extension, out ContentRef? rendering)
    {
        extension = null;
        rendering = null;
        var refusal = RefuseCaller() ?? RefuseStore(request?.Store);
        if (refusal != null) return refusal;
        // The administrator check comes before any store lookup, so that non-administrators cannot
        // probe which renderings exist.
        if (!IsAmbientAdministrator())
            return ErrorResult(HttpStatusCode.Forbidden, "Administrators only");
        extension = ExtensionOf(request.Store);
        if (extension is null)
            return ErrorResult(HttpStatusCode.Conflict, "Dynamic renderings are not available for this content store.");
        rendering = RenderingRef(Stores, request.Store, request.Id, null);
        // Decisions need only the state, not the source, to exist.
        if (rendering is null || extension.StateOf(rendering) is null)
            return ErrorResult(HttpStatusCode.NotFound, "Rendering not found");
        return null;
    }

    /// <summary>
    /// The overrides recorded on a hash; none where they cannot be read, so that
    /// the check's answer still goes out.
    /// </summary>
    private async Task<List<RenderingAiCheckOverrideResponse>> ReadOverridesAsync(string approvalHash)
    {
        try
        {
            return (await _checks.GetOverridesAsync(approvalHash))
                .Select(o => new RenderingAiCheckOverrideResponse
                {
                    By = o.OverriddenBy,
                    At = o.OverriddenAtUtc,
                    Reason = o.Reason,
                })
                .ToList();
        }
        catch (System.Exception)
        {
            return new List<RenderingAiCheckOverrideResponse>();
        }
    }

    /// <summary>Refuses an approval with the given status and an explanation of it.</summary>
    private ActionResult RefusedApproval(HttpStatusCode status, string? summary)
    {
        Response.TrySkipIisCustomErrors = true;
        Response.StatusCode = (int)status;
        Response.Cache.SetNoStore();
        return JsonResult(new RenderingApprovalResponse { Ok = false, Summary = summary });
    }

    private ActionResult DecisionResult(DynamicRenderingApprovalOutcome? outcome)
    {
        outcome ??= new DynamicRenderingApprovalOutcome { Ok = false, Status = 500, Refusal = "The store gave no answer." };
        var response = new RenderingApprovalResponse
        {
            Ok = outcome.Ok,
            Summary = outcome.Ok ? null : outcome.Refusal,
            State = outcome.State is null ? null : RenderingStateResponse.From(outcome.State),
        };
        if (!outcome.Ok)
        {
            Response.TrySkipIisCustomErrors = true;
            // A store status below 400 on a failed outcome is raised to 400, so a refusal never
            // goes out as a success code.
            Response.StatusCode = outcome.Status >= 400 ? outcome.Status : 400;
        }
        Response.Cache.SetNoStore();
        return JsonResult(response);
    }

    /// <summary>JSON that no cache holds.</summary>
    private ActionResult NoStore(object? data)
    {
        Response.Cache.SetCacheability(HttpCacheability.NoCache);
        Response.Cache.SetNoStore();
        return JsonResult(data);
    }

    /// <summary>Requires a store name given exactly, without surrounding white space.</summary>
    private ActionResult? RefuseStore(string? store)
    {
        // A store with surrounding white space is refused, not trimmed, so that one store cannot
        // be addressed under two spellings.
        return !string.IsNullOrWhiteSpace(store) && store == store.Trim() ? null :
            ErrorResult(HttpStatusCode.BadRequest, "An exact content store is required.");
    }

    private IDynamicRenderingsExtension? ExtensionOf(string? store) =>
        string.IsNullOrEmpty(store) ? null : _extensions?.Of<IDynamicRenderingsExtension>(store);

    /// <summary>
    /// A page given as store, item, language and version, exactly pinned; null
    /// with the reason for it otherwise.
    /// </summary>
    internal static ContentRef? PageRef(IContentStores? stores, string? store, string? item, string? language,
        int? version, out string? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(store) || store != store.Trim())
        {
            refusal = "An exact content store is required.";
            return null;
        }
        if (!System.Guid.TryParse(item, out var itemId) || itemId == System.Guid.Empty)
        {
            refusal = "item must be an item id.";
            return null;
        }
        // The wildcard "*" is refused because a token has to pin a single language.
        if (string.IsNullOrWhiteSpace(language) || language == "*" || language != language.Trim())
        {
            refusal = "An exact language is required.";
            return null;
        }
        if (version is null || version < 1)
        {
            refusal = "An exact version is required.";
            return null;
        }
        if (stores?.Resolve(store)?.Editable is not { } backend)
        {
            refusal = "Page not found";
            return null;
        }
        // The version is mapped to the backend's selector for the persisted version, so the
        // preview shows that saved version and not the current draft.
        return new ContentRef(store!, itemId, language, backend.SelectorForPersistedVersion(version.Value));
    }

    private static ContentRef? RenderingRef(IContentStores? stores, string? store, string id, string? locale)
    {
        if (!System.Guid.TryParse(id, out var guid) || guid == System.Guid.Empty)
            return null;
        var backend = stores?.Resolve(store);
        if (backend is null)
            return null;
        // A rendering is always read at its current version, and in the store's default locale
        // when none is given.
        return new ContentRef(store!, guid, string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale!,
            VersionSelector.Current);
    }

    private static IContentStores? Stores => ContractRowReads.Stores;
}
