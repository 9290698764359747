/*
 * Serves the root settings page as JSON. GET reads the current settings through a
 * RootSettingsAdministration. POST saves the request, drops cached editor and agent-logging
 * settings, then reads back the stored result. Both go through Run, which checks authorization and
 * administrator rights before the action runs and turns refusal exceptions into error responses.
 */
using System;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Settings.ItemBacked;

namespace Ixrovik.Settings;

/// <summary>
/// Backend resource for the Root Settings page. GET returns the current settings view;
/// POST saves the submitted settings and returns the updated view.
/// </summary>
[SessionState(SessionStateBehavior.ReadOnly)]
public class RootSettingsController : Ixrovik.BaseController
{
    private readonly RootSettingsAdministration _administration;

    public RootSettingsController(
        IRootSettingsStore store, SettingsDefaultsProvider defaults, IAgentProfileStore profiles = null!)
    {
        _administration = new RootSettingsAdministration(
            store, defaults, profiles, SettingsDefaults.DefaultValidationFixProfileId);
    }

    [HttpGet]
    public ActionResult Index()
    {
        return Run(() => _administration.Read());
    }

    [HttpPost]
    public ActionResult Save([JsonModelBinder] RootSettingsSaveRequest request)
    {
        // A missing body still goes through Run, so callers who are not signed in get 401 and
        // non-administrators get 403 before the 400 for 'request-invalid'.
        if (request == null)
            return Run(() => throw new RootSettingsRefusedException(
                "request-invalid", "The request has no valid JSON body."));

        return Run(() =>
        {
            _administration.Save(request);
            // The caches are cleared after the save and before the read-back, so later requests
            // see the new values.
            IxrovikController.ForgetEditorSettingsSnapshot();
            ServicesConfigurator.ForgetAgentLoggingSetting();
            return _administration.Read();
        });
    }

    private ActionResult Run(Func<object> action)
    {
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();
        if (!IsAmbientAdministrator())
            return ErrorResult(HttpStatusCode.Forbidden, "Administrators only");
        try { return JsonResult(action()); }
        catch (RootSettingsRefusedException ex) { return ErrorResult(StatusOf(ex.Code), ex.Message, ex.Code); }
    }

    /// <summary>
    /// Only 'setting-unavailable' maps to 409 Conflict. Every other refusal code, including unknown
    /// ones, becomes 400.
    /// </summary>
    internal static HttpStatusCode StatusOf(string code) => code switch
    {
        "setting-unavailable" => HttpStatusCode.Conflict,
        _ => HttpStatusCode.BadRequest,
    };
}
