/*
 * Gives MVC controllers shared helpers to write camel-cased JSON and JSON error responses, check
 * the Sitecore user's login and item access, and gate actions on license and feature checks.
 * License checks resolve LicenseService from the service locator. They skip validation while setup
 * is still in progress, and otherwise turn a failed validation into a message. Feature checks run
 * the license check first, then ask the service for the named feature. The Ensure methods throw
 * UnauthorizedAccessException with that message, while IsFeatureEnabled returns it through an out
 * parameter.
 */
using System;
using System.Net;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixrovik.Models;

namespace Ixrovik
{
    public class BaseController : Controller
    {
        /// <summary>
        /// Shared by every JSON response: property names in camelCase, null properties left out,
        /// dates written as UTC.
        /// </summary>
        protected readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        protected ContentResult JsonResult(object data)
        {
            string content = JsonConvert.SerializeObject(data, SerializerSettings);
            return Content(content, "application/json");
        }

        protected ContentResult ErrorResult(HttpStatusCode statusCode, string error)
        {
            // Set before the status code so IIS keeps this JSON body instead of replacing it with
            // its own error page.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)statusCode;

            return JsonResult(new ErrorSummaryResponse
            {
                Summary = error
            });
        }

        /// <summary>
        /// An authenticated user passes. If nobody is logged in, it tries to restore the session
        /// from the current authentication ticket. A logged-in but unauthenticated user fails.
        /// </summary>
        protected static bool IsAuthorized()
        {
            if (Sitecore.Context.User.IsAuthenticated)
                return true;

            if (!Sitecore.Context.IsLoggedIn)
                return TryRelogin();

            return false;
        }

        private static bool TryRelogin()
        {
            string currentTicket = Sitecore.Web.Authentication.TicketManager.GetCurrentTicketId();
            // Short-circuits, so relogin is attempted only for a non-empty ticket that the ticket
            // manager reports as valid.
            return !string.IsNullOrEmpty(currentTicket) &&
                   Sitecore.Web.Authentication.TicketManager.IsTicketValid(currentTicket) &&
                   Sitecore.Web.Authentication.TicketManager.Relogin(currentTicket);
        }

        protected static bool HasWriteAccess(Sitecore.Data.Items.Item mainItem)
        {
            // Administrators bypass item security; anyone else needs write access on the given
            // item.
            return Sitecore.Context.User.IsAdministrator || mainItem.Access.CanWrite();
        }

        protected static bool HasReadAccess(Sitecore.Data.Items.Item mainItem)
        {
            return Sitecore.Context.User.IsAdministrator || mainItem.Access.CanRead();
        }

        /// <summary>
        /// Reports failure as false rather than throwing, both when the caller is not authorized
        /// and when they are not an administrator.
        /// </summary>
        protected bool EnsureAdministrator()
        {
            if (!IsAuthorized())
                return false;

            return Sitecore.Context.User.IsAdministrator;
        }

        protected void EnsureValidLicense()
        {
            var licenseService = GetLicenseService();
            var error = GetLicenseValidationError(licenseService);

            if (error != null)
                throw new UnauthorizedAccessException(error);
        }

        protected void EnsureFeature(string feature)
        {
            if (!IsFeatureEnabled(feature, out var error))
                throw new UnauthorizedAccessException(error);
        }

        protected bool IsFeatureEnabled(string feature)
        {
            return IsFeatureEnabled(feature, out _);
        }

        /// <summary>
        /// validationError is null exactly when the feature is usable; a failed license is reported
        /// here in place of the feature message.
        /// </summary>
        protected bool IsFeatureEnabled(string feature, out string? validationError)
        {
            validationError = GetFeatureValidationError(feature);
            return validationError == null;
        }

        private string? GetFeatureValidationError(string feature)
        {
            // A blank name throws instead of returning a message, so both IsFeatureEnabled
            // overloads let this exception through.
            if (string.IsNullOrWhiteSpace(feature))
                throw new ArgumentException("Feature name is required", nameof(feature));

            var licenseService = GetLicenseService();
            var licenseError = GetLicenseValidationError(licenseService);

            if (licenseError != null)
                return licenseError;

            if (!licenseService.HasFeature(feature, null))
            {
                return $"Feature '{feature}' is not available with your current license.";
            }

            return null;
        }

        private static Licensing.LicenseService GetLicenseService()
        {
            var licenseService =
                Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(Licensing.LicenseService)) as Licensing.LicenseService;

            // An unregistered service makes every license and feature check fail with
            // InvalidOperationException.
            if (licenseService == null)
                throw new InvalidOperationException("LicenseService not available");

            return licenseService;
        }

        private static string? GetLicenseValidationError(Licensing.LicenseService licenseService)
        {
            // While setup is in progress the license is not validated, so no error is returned.
            if (IsSetupInProgress())
            {
                return null;
            }

            var validation = licenseService.ValidateLicense(null, true);
            if (!validation.IsValid)
            {
                return $"License validation failed: {validation.Status} - {validation.Message}";
            }

            return null;
        }

        private static bool IsSetupInProgress()
        {
            try
            {
                var masterDb = Sitecore.Configuration.Factory.GetDatabase("master");
                // A missing master database also yields a null item, which counts as setup still
                // in progress.
                var settingsItem = masterDb?.GetItem("/sitecore/system/Ixrovik/Settings");

                if (settingsItem == null)
                {
                    return true;
                }

                var setupComplete = Sitecore.Data.ID.Parse("6d8f2a1c-3e9b-4e5a-8f7d-2c1b0a9e8d7c");

                // Configured only when the field exists on the item and the value read for it is
                // exactly "1"; empty or any other value leaves setup in progress.
                bool isConfigured = settingsItem.Fields[setupComplete] != null &&
                                    Settings.SettingsFieldReader.GetFieldValue(settingsItem, setupComplete, null) == "1";

                return !isConfigured;
            }
            catch
            {
                // Any exception counts as setup finished, so license validation still runs.
                return false;
            }
        }
    }
}
