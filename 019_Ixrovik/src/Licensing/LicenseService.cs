/*
 * Reads, validates, caches and stores a license JSON held in the "License Data" field of a
 * Sitecore settings item. GetLicense finds the item, reads the field and parses it either as an
 * envelope object with "license" and "signature" or as a flat payload; ValidateLicense passes the
 * result to LicenseValidator and keeps one cached result for five minutes in static fields shared
 * by every instance. TryStoreLicense checks pasted JSON locally and, when a license server URL is
 * configured, against the server's validate endpoint, turning a flat payload into an envelope
 * returned by the server before writing the field. Handlers subscribed in the constructor clear
 * the cache whenever the settings item at the fixed path is saved, so edits made in the editors
 * show up before the cache expires.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text;
using Sitecore.Configuration;
using System.Net;
using System.Globalization;
using System.IO;
using System.Web.Hosting;
using System.Xml;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Ixrovik.UI.Shell.ControlPanel;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Events;
using Sitecore.SecurityModel;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// Instance fields hold the collaborators, but the validation cache, its lock, the
    /// change-tracking dictionary and the log-once flags are static, so they are shared by all
    /// instances in the application domain.
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Used only when a caller passes a context item; without one the settings item is read
        /// from the master database at a fixed path.
        /// </summary>
        private readonly ISettingsDiscovery _settingsDiscovery;
        private readonly LicenseValidator _validator;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Single cached result, read and written only inside CacheLock; null means nothing is
        /// cached, whatever the expiry says.
        /// </summary>
        private static LicenseValidationResult _cachedValidation;
        /// <summary>
        /// DateTime.MinValue marks the cache as expired; ValidateLicense compares this against
        /// DateTime.UtcNow, so it must always be set from UtcNow.
        /// </summary>
        private static DateTime _cacheExpiry = DateTime.MinValue;
        /// <summary>
        /// A cached result set at, say, minute 0 is returned until minute 5, after which the next
        /// call reads and validates the license again.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
        private static readonly object CacheLock = new object();
        /// <summary>
        /// OnItemSaving adds the ID of a settings item whose License Data field is among the
        /// pending changes, and OnItemSaved removes it again; the bool value is only a placeholder
        /// for set membership.
        /// </summary>
        private static readonly ConcurrentDictionary<Sitecore.Data.ID, bool> _licenseDataChangedItemIds = new ConcurrentDictionary<Sitecore.Data.ID, bool>();
        /// <summary>
        /// Flag that LogInfoOnce moves from 0 to 1 the first time a license is found; it never
        /// returns to 0, so the message appears once per application domain.
        /// </summary>
        private static int _licenseLoadedLogged = 0;
        /// <summary>
        /// Same pattern as _licenseLoadedLogged, for the message about a missing or empty License
        /// Data value.
        /// </summary>
        private static int _missingLicenseLogged = 0;

        public LicenseService(
            ISettingsDiscovery settingsDiscovery,
            ITraceLog traceLog)
        {
            _settingsDiscovery = settingsDiscovery;
            _traceLog = traceLog;
            
            // Create license validator
            _validator = new LicenseValidator(traceLog);
            
            // Subscribe to item saving and saved to detect License Data field changes and invalidate cache
            // Subscribe to BOTH local and remote save events to catch changes in both Shell and Content Editor
            Event.Subscribe("item:saving", OnItemSaving);
            // The saving handlers note whether License Data is changing, and the saved handlers
            // clear the cache; each constructed instance adds its own set of four subscriptions.
            Event.Subscribe("item:saving:remote", OnItemSaving); // Catch changes in Content Editor
            Event.Subscribe("item:saved", OnItemSaved);
            Event.Subscribe("item:saved:remote", OnItemSaved); // Catch changes in Content Editor
        }

        /// <summary>
        /// Gets the license server URL from LicenseConstants. Returns null when licensing is disabled or no URL is set.
        /// </summary>
        public string GetLicenseServerUrl()
        {
            // A null return is treated by TryStoreLicense as "no server", so with licensing
            // disabled licenses are checked locally only; the two server methods turn it into an
            // error message instead.
            if (!LicenseConstants.IsLicensingEnabled)
            {
                return null;
            }

            var url = LicenseConstants.LicenseServerUrl;
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // Logged on every call, and TryStoreLicense may call this more than once per store
            // because the server methods look the URL up again.
            _traceLog.Info<LicenseService>("Using license server URL from constants: " + url);
            return url;
        }

        /// <summary>
        /// Parses stored Ixrovik license JSON: v2 settings format (license + signature wrapper) or legacy v1 flat payload.
        /// </summary>
        private LicenseData ParseLicenseFromStoredJson(string licenseJson)
        {
            try
            {
                // Invalid JSON or a non-object root makes Parse or TryGetProperty throw; the catch
                // below logs it and the flat parse at the end runs, which throws again for invalid
                // JSON and leaves the exception to the caller.
                using var document = JsonDocument.Parse(licenseJson, default);
                var root = document.RootElement;
                // The envelope form is recognized only when "license" is an object and "signature"
                // is a string; any other shape falls through to a flat parse of the whole text.
                if (root.TryGetProperty("license", out var licenseEl) &&
                    root.TryGetProperty("signature", out var sigEl) &&
                    licenseEl.ValueKind == JsonValueKind.Object &&
                    sigEl.ValueKind == JsonValueKind.String)
                {
                    // Only the inner license object is deserialized here; the outer signature
                    // never becomes part of LicenseData's own Signature property.
                    var inner = JsonSerializer.Deserialize<LicenseData>(licenseEl.GetRawText(), LicenseJsonOptions.SystemTextJsonOptions);
                    if (inner == null)
                    {
                        return null;
                    }

                    // The inner Signature is set to empty when absent, while the envelope's
                    // signature goes into V2OuterSignature, which TryValidateV2EnvelopeWithServer
                    // requires to be non-empty.
                    inner.Signature = inner.Signature ?? string.Empty;
                    inner.IsV2EnvelopeFormat = true;
                    inner.V2OuterSignature = sigEl.GetString();
                    return inner;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<LicenseService>("Could not parse as v2 envelope, trying v1 flat: " + ex.Message);
            }

            // For example, an object whose "signature" is the number 5 fails the shape test above
            // and is deserialized here as a flat LicenseData from the whole document.
            return JsonSerializer.Deserialize<LicenseData>(licenseJson, LicenseJsonOptions.SystemTextJsonOptions);
        }

        /// <summary>
        /// Performs the same shape test as ParseLicenseFromStoredJson without deserializing;
        /// invalid JSON gives false, so TryStoreLicense sends such input down the flat path, where
        /// parsing fails and is reported.
        /// </summary>
        private static bool IsStoredLicenseV2EnvelopeJson(string licenseJson)
        {
            try
            {
                using var document = JsonDocument.Parse(licenseJson, default);
                var root = document.RootElement;
                return root.TryGetProperty("license", out var licenseEl)
                    && root.TryGetProperty("signature", out var sigEl)
                    && licenseEl.ValueKind == JsonValueKind.Object
                    && sigEl.ValueKind == JsonValueKind.String;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The license properties are copied to the top level, and machineName, licenseOwner and
        /// ixrovikBuildDate are appended. For example, a license with properties a and b becomes an
        /// object with a, b, machineName, licenseOwner and ixrovikBuildDate.
        /// </summary>
        private string BuildValidateRequestJsonBody(LicenseData licenseData)
        {
            // The license is serialized with the shared options and parsed again only so that its
            // top-level properties can be copied one by one into the request object.
            var licenseJson = JsonSerializer.Serialize(licenseData, LicenseJsonOptions.SystemTextJsonOptions);
            using var form = JsonDocument.Parse(licenseJson, default);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();
                foreach (var prop in form.RootElement.EnumerateObject())
                {
                    // Each property is copied as the options serialized it, so names and any null
                    // values match what a plain serialization of LicenseData would produce.
                    prop.WriteTo(writer);
                }

                // The machine name and license owner are added only when non-empty, so the server
                // may receive a body without either key.
                var machineName = Environment.MachineName;
                if (!string.IsNullOrEmpty(machineName))
                {
                    writer.WriteString("machineName", machineName);
                }

                var owner = GetSitecoreLicenseOwner();
                if (!string.IsNullOrEmpty(owner))
                {
                    writer.WriteString("licenseOwner", owner);
                }

                // ToUniversalTime gives a Utc kind, so the round-trip "o" format writes a
                // timestamp ending in Z.
                writer.WriteString("ixrovikBuildDate", GetBuildDate().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }

            // The writer's using block has ended here, which flushes its buffered output into the
            // stream; reading the stream inside that block could return an incomplete body.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Turns the server's reply into the stored form: only "license" and "signature" are kept,
        /// in that order and indented, and any other properties of the reply are dropped.
        /// </summary>
        private static bool TryBuildV2SettingsEnvelopeJson(string licenseServerResponseBody, out string storageJson, out string errorMessage)
        {
            storageJson = null;
            errorMessage = null;
            try
            {
                using var document = JsonDocument.Parse(licenseServerResponseBody, default);
                var root = document.RootElement;
                // Only the presence of both keys is checked here; a signature that is neither a
                // string nor null makes GetString throw, and the catch returns that exception's
                // message.
                if (!root.TryGetProperty("license", out var licEl) || !root.TryGetProperty("signature", out var sigEl))
                {
                    errorMessage = "License server returned an unexpected response (missing license or signature)";
                    return false;
                }

                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("license");
                    licEl.WriteTo(writer);
                    // A JSON null signature is written as an empty string rather than null.
                    writer.WriteString("signature", sigEl.GetString() ?? "");
                    writer.WriteEndObject();
                }

                // Read after the writer is disposed, for the same flush reason as in
                // BuildValidateRequestJsonBody.
                storageJson = Encoding.UTF8.GetString(stream.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Exchanges a flat license for an envelope: the flat data plus machine name, owner and
        /// build date is posted to the validate endpoint, and a 200 reply with license and
        /// signature becomes the text stored by TryStoreLicense.
        /// </summary>
        private bool TryUpgradeV1ToV2ViaValidate(string v1FlatJson, out string v2EnvelopeJson, out string errorMessage)
        {
            v2EnvelopeJson = null;
            errorMessage = null;
            // Looked up again even though TryStoreLicense only calls this after finding a URL, so
            // the method also reports the missing URL when called on its own.
            var baseUrl = GetLicenseServerUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                errorMessage = "License server URL is not configured";
                return false;
            }

            LicenseData decoded;
            try
            {
                decoded = JsonSerializer.Deserialize<LicenseData>(v1FlatJson, LicenseJsonOptions.SystemTextJsonOptions);
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid license JSON: " + ex.Message;
                return false;
            }

            // Deserializing the JSON literal null gives a null object without throwing, which this
            // check turns into an error.
            if (decoded == null)
            {
                errorMessage = "Invalid license data";
                return false;
            }

            var requestBody = BuildValidateRequestJsonBody(decoded);
            try
            {
                // TrimEnd keeps a base URL that ends in a slash from producing a double slash
                // before the endpoint path.
                var url = baseUrl.TrimEnd('/') + "/api/license/validate";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                // 60000 milliseconds, so a server that does not answer holds the calling request
                // for up to a minute before a WebException.
                request.Timeout = 60000;
                request.Headers["X-Ixrovik-Api-Secret"] = "YOUR_API_SHARED_SECRET";
                // This request lists both v1 and v2, while the envelope check in
                // TryValidateV2EnvelopeWithServer sends v2 only.
                request.Headers["X-Api-Version"] = "v1,v2";

                var data = Encoding.UTF8.GetBytes(requestBody);
                // ContentLength is the UTF-8 byte count, which differs from the string length as
                // soon as the body contains non-ASCII characters such as an accented owner name.
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = reader.ReadToEnd();
                    // GetResponse throws a WebException for error status codes, so this branch
                    // only sees other codes such as 201 or 204, which are still rejected here.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        errorMessage = $"License server returned {(int)response.StatusCode}: {responseBody}";
                        return false;
                    }

                    // When the helper gives no message, a default text is used so the caller
                    // always receives a non-empty reason.
                    if (!TryBuildV2SettingsEnvelopeJson(responseBody, out v2EnvelopeJson, out var inner))
                    {
                        errorMessage = string.IsNullOrWhiteSpace(inner) ? "License server returned an unexpected response (missing license or signature)" : inner;
                        return false;
                    }

                    return true;
                }
            }
            catch (WebException webEx)
            {
                // A WebException with a response means the server answered with an error status,
                // and its body is passed to the user; without one (timeout, name resolution,
                // refused connection) only the exception message is returned.
                if (webEx.Response is HttpWebResponse errorResponse)
                {
                    using (var errorReader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        var errorBody = errorReader.ReadToEnd();
                        errorMessage = $"License server error ({(int)errorResponse.StatusCode}): {errorBody}";
                        return false;
                    }
                }

                errorMessage = webEx.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Posts an envelope license with its outer signature and the environment fields, and
        /// succeeds only on a 200 reply whose "status" equals "valid", ignoring case.
        /// </summary>
        private bool TryValidateV2EnvelopeWithServer(LicenseData inner, out string errorMessage)
        {
            errorMessage = null;
            var baseUrl = GetLicenseServerUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                errorMessage = "License server URL is not configured";
                return false;
            }

            // The null-conditional also sends a null inner license here, so the property reads
            // below never see null.
            if (string.IsNullOrEmpty(inner?.V2OuterSignature))
            {
                errorMessage = "V2 envelope signature is missing";
                return false;
            }

            var owner = GetSitecoreLicenseOwner();
            // The build date is sent as GetBuildDate returns it, without the UTC conversion that
            // the flat request body applies.
            var wrapper = new V2ValidateEnvelopeBody
            {
                License = inner,
                Signature = inner.V2OuterSignature,
                MachineName = string.IsNullOrEmpty(Environment.MachineName) ? null : Environment.MachineName,
                LicenseOwner = string.IsNullOrEmpty(owner) ? null : owner,
                IxrovikBuildDate = GetBuildDate()
            };

            var requestBody = JsonSerializer.Serialize(wrapper, LicenseJsonOptions.SystemTextJsonOptions);
            try
            {
                var url = baseUrl.TrimEnd('/') + "/api/license/validate";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = 60000;
                request.Headers["X-Ixrovik-Api-Secret"] = "YOUR_API_SHARED_SECRET";
                request.Headers["X-Api-Version"] = "v2";

                var data = Encoding.UTF8.GetBytes(requestBody);
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = reader.ReadToEnd();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        errorMessage = $"License server returned {(int)response.StatusCode}: {responseBody}";
                        return false;
                    }

                    // A 200 reply that is not JSON makes Parse throw, and the general catch below
                    // returns the parser's message.
                    using (var responseDoc = JsonDocument.Parse(responseBody))
                    {
                        if (!responseDoc.RootElement.TryGetProperty("status", out var statusEl))
                        {
                            errorMessage = "License server returned an unexpected response (missing status)";
                            return false;
                        }

                        // GetString throws when "status" is a number or object, which also ends in
                        // the general catch.
                        var status = statusEl.GetString();
                        if (!string.Equals(status, "valid", StringComparison.OrdinalIgnoreCase))
                        {
                            // For a reply with any other status, such as "revoked", the whole
                            // response body becomes the message, so the user sees the server's own
                            // wording.
                            errorMessage = string.IsNullOrWhiteSpace(responseBody)
                                ? "License server did not accept this license for this machine"
                                : responseBody;
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response is HttpWebResponse errorResponse)
                {
                    using (var errorReader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        var errorBody = errorReader.ReadToEnd();
                        errorMessage = $"License server error ({(int)errorResponse.StatusCode}): {errorBody}";
                        return false;
                    }
                }

                errorMessage = webEx.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads license data from the settings item.
        /// </summary>
        public LicenseData GetLicense(Item contextItem = null)
        {
            // Every failure, including a missing item, an empty field or a parse exception, ends
            // in a null return, so callers can tell causes apart only from the log.
            try
            {
                var settingsItem = GetIxrovikSettingsItem(contextItem);
                if (settingsItem == null)
                {
                    _traceLog.Warn<LicenseService>($"Could not find Ixrovik settings item (contextItem: {contextItem?.Paths.FullPath ?? "null"})");
                    return null;
                }

                // Read the License Data field by its template field ID first.
                // Fall back to the field name indexer if that yields no value.
                var licenseDataFieldDefinition = settingsItem.Template?.GetField("License Data");
                string licenseJson = null;

                if (licenseDataFieldDefinition != null)
                {
                    // Looking the field up by the template field's ID means an item field is found
                    // even when the name indexer would not match it.
                    var field = settingsItem.Fields[licenseDataFieldDefinition.ID];
                    if (field != null)
                    {
                        licenseJson = field.Value;
                    }
                }

                if (string.IsNullOrWhiteSpace(licenseJson))
                {
                    // The name indexer is the fallback both when the template has no such field
                    // and when the ID lookup gave an empty value.
                    licenseJson = settingsItem["License Data"];
                }
                
                if (string.IsNullOrWhiteSpace(licenseJson))
                {
                    // The detail text tells apart a field that exists with no value from a
                    // template that lacks the field entirely.
                    var missingDetails = licenseDataFieldDefinition != null
                        ? $"Template field exists (ID: {licenseDataFieldDefinition.ID}), but no value is set."
                        : $"Template field 'License Data' was not found in template: {settingsItem.Template?.FullName ?? "(null)"}";

                    // Use Info level instead of Warn - this is informational, not an error
                    LogInfoOnce(
                        ref _missingLicenseLogged,
                        $"No Ixrovik license data is configured in settings item: {settingsItem.Paths.FullPath}. {missingDetails} Further informational missing-license logs will be suppressed until application restart.");

                    // Also log to Warn if field doesn't exist (that's a configuration issue)
                    if (licenseDataFieldDefinition == null)
                    {
                        // Unlike the informational message, this warning is not throttled and is
                        // written on every call while the template field is absent.
                        _traceLog.Warn<LicenseService>($"Template field 'License Data' not found in template: {settingsItem.Template?.FullName ?? "(null)"}");
                    }
                    return null;
                }

                // Only the first successful read in the application domain is logged, even if the
                // license text changes afterwards.
                LogInfoOnce(
                    ref _licenseLoadedLogged,
                    $"Ixrovik license data found in settings item: {settingsItem.Paths.FullPath} ({licenseJson.Length} characters). Further informational license-loaded logs will be suppressed until application restart.");

                // Parse exceptions thrown here are caught below and logged as an error, giving
                // null.
                return ParseLicenseFromStoredJson(licenseJson);
            }
            catch (Exception ex)
            {
                _traceLog.Error<LicenseService>("Error loading license data", ex);
                return null;
            }
        }

        /// <summary>
        /// Validates the current license from settings.
        /// </summary>
        /// <param name="contextItem">Context item for settings discovery.</param>
        /// <param name="useCache">Whether to use cached validation results. Set to false to force fresh validation.</param>
        /// <returns>License validation result.</returns>
        public LicenseValidationResult ValidateLicense(Item contextItem = null, bool useCache = true)
        {
            // The cache has one entry whatever contextItem is given, so within five minutes a
            // result computed for one context item is returned for any other.
            if (useCache)
            {
                lock (CacheLock)
                {
                    if (_cachedValidation != null && DateTime.UtcNow < _cacheExpiry)
                    {
                        return _cachedValidation;
                    }
                }
            }

            // GetLicense gives null when no license is found, and that null is what the validator
            // receives.
            var licenseData = GetLicense(contextItem);
            var result = _validator.Validate(licenseData);

            // Cache the result
            lock (CacheLock)
            {
                // The result is stored even when useCache is false, so a forced check also
                // refreshes what later cached calls return.
                _cachedValidation = result;
                _cacheExpiry = DateTime.UtcNow.Add(CacheDuration);
            }

            return result;
        }

        /// <summary>
        /// Stores license data in the settings item if valid. Call this when the user pastes license data (e.g. on the edit page).
        /// The stored value must pass validation; if invalid, the save is rejected and an error is returned.
        /// </summary>
        /// <param name="licenseJsonRaw">The full license JSON (LicenseId, customerInfo, product, expiresAt, etc.).</param>
        /// <param name="failureReason">When the method returns false, the user-facing validation message to show.</param>
        /// <param name="contextItem">Context item for settings discovery (optional).</param>
        /// <returns>True if the license was valid and stored; false if invalid or missing, with <paramref name="failureReason"/> set.</returns>
        public bool TryStoreLicense(string licenseJsonRaw, out string failureReason, Item contextItem = null)
        {
            // failureReason is reset first so every return path leaves a defined value, with a
            // message on each false return.
            failureReason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(licenseJsonRaw))
                {
                    failureReason = "License data is required";
                    return false;
                }

                // The trimmed text is what gets stored unless a server exchange replaces it below.
                var normalized = licenseJsonRaw.Trim();
                var skipExtraValidation = false;

                // Envelope input is checked locally and, with a server configured, by the server,
                // but is then stored exactly as pasted after trimming.
                if (IsStoredLicenseV2EnvelopeJson(normalized))
                {
                    var parsedV2 = ParseLicenseFromStoredJson(normalized);
                    if (parsedV2 == null)
                    {
                        _traceLog.Warn<LicenseService>("Attempted to store null or unparseable v2 license");
                        failureReason = "Invalid license data";
                        return false;
                    }

                    // The local check runs first, so a license rejected locally is never sent to
                    // the server.
                    var preVal = _validator.Validate(parsedV2);
                    _traceLog.Info<LicenseService>($"StoreLicense (v2) pre-check - IsValid: {preVal.IsValid}, Message: {preVal.Message}");
                    if (!preVal.IsValid)
                    {
                        failureReason = string.IsNullOrWhiteSpace(preVal.Message) ? "License validation failed" : preVal.Message;
                        return false;
                    }

                    // With no server URL configured, an envelope is stored after the local check
                    // alone.
                    if (!string.IsNullOrEmpty(GetLicenseServerUrl()))
                    {
                        if (!TryValidateV2EnvelopeWithServer(parsedV2, out var serverV2Err))
                        {
                            failureReason = string.IsNullOrWhiteSpace(serverV2Err)
                                ? "License server did not accept this license for this machine"
                                : serverV2Err;
                            return false;
                        }
                    }

                    // Set so the envelope is not run through the validator a second time further
                    // down.
                    skipExtraValidation = true;
                }
                else if (!string.IsNullOrEmpty(GetLicenseServerUrl()))
                {
                    // Flat input with a server configured is exchanged for the server's envelope,
                    // which then replaces the pasted text and is validated locally below; flat
                    // input with no server skips this and is stored flat.
                    if (!TryUpgradeV1ToV2ViaValidate(normalized, out var v2Envelope, out var err))
                    {
                        failureReason = string.IsNullOrWhiteSpace(err) ? "Could not activate or upgrade license with the license server" : err;
                        return false;
                    }

                    normalized = v2Envelope;
                }

                // For envelope input this parses the same text again; for exchanged input it reads
                // the server's envelope for the first time.
                var parsed = ParseLicenseFromStoredJson(normalized);
                if (parsed == null)
                {
                    _traceLog.Warn<LicenseService>("Attempted to store null or unparseable license");
                    failureReason = "Invalid license data";
                    return false;
                }

                _traceLog.Info<LicenseService>($"StoreLicense called - LicenseId: {parsed.LicenseId}, V2Envelope: {parsed.IsV2EnvelopeFormat}");
                _traceLog.Info<LicenseService>("Validating license before storage...");
                _traceLog.Info<LicenseService>($"License details - LicenseId: {parsed.LicenseId}, Type: {parsed.Type}");

                // Only flat input, stored as is or exchanged for an envelope, reaches this
                // validation.
                if (!skipExtraValidation)
                {
                    var validation = _validator.Validate(parsed);
                    _traceLog.Info<LicenseService>($"Validation result - IsValid: {validation.IsValid}, Status: {validation.Status}, Message: {validation.Message}");
                    if (!validation.IsValid)
                    {
                        _traceLog.Warn<LicenseService>("❌ Attempted to store invalid license: " + validation.Message);
                        _traceLog.Warn<LicenseService>("Validation failed - Status: " + validation.Status + ", Message: " + validation.Message);
                        failureReason = string.IsNullOrWhiteSpace(validation.Message) ? "License validation failed" : validation.Message;
                        return false;
                    }
                }

                // The settings item is looked up only after validation passes, so invalid input
                // never touches the item.
                var settingsItem = GetIxrovikSettingsItem(contextItem);
                if (settingsItem == null)
                {
                    _traceLog.Error<LicenseService>("Could not find Ixrovik settings item to store license");
                    failureReason = "Could not find Ixrovik settings item";
                    return false;
                }

                _traceLog.Info<LicenseService>($"Storing license to item: {settingsItem.Paths.FullPath} (ID: {settingsItem.ID}, Database: {settingsItem.Database.Name})");

                // SecurityDisabler lets the edit proceed regardless of the current user's rights
                // while this using block is open.
                using (new SecurityDisabler())
                {
                    var licenseDataFieldDefinition = settingsItem.Template?.GetField("License Data");
                    if (licenseDataFieldDefinition == null)
                    {
                        _traceLog.Error<LicenseService>($"❌ Field 'License Data' does not exist in template: {settingsItem.Template?.FullName ?? "(null)"}");
                        failureReason = "Field 'License Data' is missing on the settings template";
                        return false;
                    }

                    // This check is critical because storing into a non-existent field
                    // would still compile and run, but the value will not persist.
                    _traceLog.Info<LicenseService>($"Template field found: {licenseDataFieldDefinition.ID} (Name: {licenseDataFieldDefinition.Name})");

                    settingsItem.Editing.BeginEdit();
                    try
                    {
                        // The field is taken by the template field's ID, the same ID GetLicense
                        // tries first when reading.
                        var field = settingsItem.Fields[licenseDataFieldDefinition.ID];
                        if (field == null)
                        {
                            _traceLog.Error<LicenseService>($"❌ Could not access field with ID {licenseDataFieldDefinition.ID} on item");
                            failureReason = "Could not access License Data field on the settings item";
                            return false;
                        }

                        // The stored text is the trimmed input for envelope or server-less flat
                        // input, and the server's indented envelope otherwise.
                        field.Value = normalized;
                        _traceLog.Info<LicenseService>($"Set field value: {normalized.Length} characters");

                        // Ensure changes are committed
                        settingsItem.Editing.EndEdit();
                        
                        // Verify the value was actually set after EndEdit
                        _traceLog.Info<LicenseService>($"EndEdit() completed. Field value after EndEdit: {field.Value?.Length ?? 0} characters");
                        
                        // Force cache clear and item refresh by reloading the item
                        // Give Sitecore a moment to write to database
                        System.Threading.Thread.Sleep(200);
                        
                        // Clear item cache and force reload from database
                        var itemId = settingsItem.ID;
                        // The item is removed from this database's item cache so the following
                        // GetItem reads it from the database rather than returning the cached
                        // copy.
                        var database = settingsItem.Database;
                        
                        // Clear item cache for this specific item
                        database.Caches.ItemCache.RemoveItem(itemId);
                        
                        // Force database cache refresh
                        var reloadedItem = database.GetItem(itemId);
                        
                        // Verify from fresh item
                        var verifyField = reloadedItem?.Fields[licenseDataFieldDefinition.ID];
                        var verifyValue = verifyField?.Value;
                        
                        // A failed verification is only logged as a warning; the method still goes
                        // on to return true.
                        if (string.IsNullOrWhiteSpace(verifyValue))
                        {
                            _traceLog.Warn<LicenseService>($"⚠ Could not immediately verify license storage. Item: {reloadedItem?.Paths.FullPath ?? "(null)"}");
                            _traceLog.Warn<LicenseService>($"Field exists on reloaded item: {verifyField != null}, Field has value: {!string.IsNullOrWhiteSpace(verifyValue)}");
                        }
                        else
                        {
                            _traceLog.Info<LicenseService>($"✓ License stored successfully. Verification read returned {verifyValue.Length} characters");
                        }
                    }
                    catch
                    {
                        // Any exception, including one thrown during verification after EndEdit
                        // has already saved the value, cancels editing and is rethrown to the
                        // outer catch, which returns false with a generic reason.
                        settingsItem.Editing.CancelEdit();
                        throw;
                    }
                }

                // Invalidate cache since license has changed
                lock (CacheLock)
                {
                    // Cleared so the next ValidateLicense reads the new value instead of returning
                    // a result up to five minutes old.
                    _cachedValidation = null;
                    _cacheExpiry = DateTime.MinValue;
                    _traceLog.Info<LicenseService>("License cache invalidated");
                }

                _traceLog.Info<LicenseService>($"License stored successfully (LicenseId: {parsed.LicenseId})");
                return true;
            }
            catch (Exception ex)
            {
                _traceLog.Error<LicenseService>("Error storing license", ex);
                failureReason = "Unexpected error while storing license";
                return false;
            }
        }

        /// <summary>
        /// Clears the cached license validation result, forcing a fresh validation on next check.
        /// Call this when license data changes or for debugging purposes.
        /// </summary>
        public void ClearCache()
        {
            // Resetting both fields under the lock means a concurrent ValidateLicense sees either
            // the old pair or the cleared pair, never a mix.
            lock (CacheLock)
            {
                _cachedValidation = null;
                _cacheExpiry = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Clears stored license data from the settings item.
        /// This removes the license completely from the system.
        /// </summary>
        /// <param name="contextItem">Context item for settings discovery.</param>
        /// <returns>True if license was cleared successfully, false otherwise.</returns>
        public bool ClearStoredLicense(Item contextItem = null)
        {
            try
            {
                // Uses the same item lookup as GetLicense, so the cleared field is the one later
                // reads use for the same context item.
                var settingsItem = GetIxrovikSettingsItem(contextItem);
                if (settingsItem == null)
                {
                    _traceLog.Warn<LicenseService>("ClearStoredLicense: Ixrovik settings item not found");
                    return false;
                }

                var licenseDataFieldDefinition = settingsItem.Template?.GetField("License Data");
                if (licenseDataFieldDefinition == null)
                {
                    _traceLog.Warn<LicenseService>("ClearStoredLicense: 'License Data' field not found");
                    return false;
                }

                using (new SecurityDisabler())
                {
                    settingsItem.Editing.BeginEdit();
                    try
                    {
                        var field = settingsItem.Fields[licenseDataFieldDefinition.ID];
                        // If the item returns no field for that ID, nothing is changed, yet
                        // EndEdit still runs and the method returns true.
                        if (field != null)
                        {
                            // After this, GetLicense finds an empty value and returns null, so
                            // validation runs with no license once the cache is cleared.
                            field.Value = string.Empty;
                            _traceLog.Info<LicenseService>("ClearStoredLicense: Cleared License Data field");
                        }

                        settingsItem.Editing.EndEdit();
                    }
                    catch
                    {
                        settingsItem.Editing.CancelEdit();
                        throw;
                    }
                }

                // Clear cache
                ClearCache();

                return true;
            }
            catch (Exception ex)
            {
                _traceLog.Error<LicenseService>("Error clearing stored license", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks if the current license has a specific feature.
        /// </summary>
        /// <param name="feature">Feature name to check.</param>
        /// <param name="contextItem">Context item for settings discovery.</param>
        /// <returns>True if license has the feature, false otherwise.</returns>
        public bool HasFeature(string feature, Item contextItem = null)
        {
            // Goes through the cache, so a feature check can reflect license state up to five
            // minutes old unless something has cleared the cache.
            var validation = ValidateLicense(contextItem);
            if (!validation.IsValid || validation.License == null)
            {
                return false;
            }

            return validation.License.HasFeature(feature);
        }

        /// <summary>
        /// Gets the current build's build date.
        /// </summary>
        /// <returns>Build date from BuildDateAttribute.</returns>
        public DateTime GetBuildDate()
        {
            // Both server request bodies take their build date from here.
            return BuildDateAttribute.GetCurrentBuildDate();
        }

        /// <summary>
        /// Reads the license owner from the Sitecore license file ($(dataFolder)/license.xml by default),
        /// trying the keys licensee, owner, issuedto, customer, company and Holder in that order.
        /// </summary>
        /// <returns>Sitecore license owner, or an empty string.</returns>
        public string GetSitecoreLicenseOwner()
        {
            try
            {
                // "$(dataFolder)" is a placeholder that the next lines replace with
                // Settings.DataFolder.
                var licenseFileSetting = Settings.GetSetting("LicenseFile", "$(dataFolder)/license.xml");
                var dataFolder = Settings.DataFolder ?? string.Empty;
                // For example, the default setting with a data folder of "/App_Data" becomes
                // "/App_Data/license.xml", which the "/" branch below maps through
                // "~/App_Data/license.xml".
                var path = (licenseFileSetting ?? string.Empty).Replace("$(dataFolder)", dataFolder).Trim();
                if (string.IsNullOrEmpty(path)) return string.Empty;

                string fsPath;
                // A leading "~" is a virtual path, a leading "/" is taken as relative to the
                // application root, a drive letter followed by a colon is kept as an absolute
                // Windows path, and anything else is mapped relative to the root after leading
                // slashes and backslashes are trimmed.
                if (path.StartsWith("~", StringComparison.Ordinal))
                {
                    fsPath = HostingEnvironment.MapPath(path);
                }
                else if (path.StartsWith("/", StringComparison.Ordinal))
                {
                    fsPath = HostingEnvironment.MapPath("~" + path);
                }
                else if (path.Length >= 2 && path[1] == ':' && ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')))
                {
                    fsPath = path;
                }
                else
                {
                    var relative = path.TrimStart('/', '\\');
                    fsPath = HostingEnvironment.MapPath("~/" + relative);
                }

                // A missing file is not an error here; the owner is reported as empty and the
                // request bodies leave licenseOwner out.
                if (string.IsNullOrEmpty(fsPath) || !File.Exists(fsPath)) return string.Empty;

                var xmlDoc = new XmlDocument();
                // With no resolver, loading the file does not fetch external resources such as
                // DTDs that the XML refers to.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(fsPath);
                // The first key with non-empty text wins, so a file holding both an owner and a
                // company element yields the owner text; XPath names are case-sensitive, so
                // "Holder" matches only that capitalization.
                foreach (var name in new[] { "licensee", "owner", "issuedto", "customer", "company", "Holder" })
                {
                    // local-name() matches elements in any namespace, and "//" picks the first
                    // match in document order anywhere in the file.
                    var node = xmlDoc.SelectSingleNode("//*[local-name()='" + name + "']");
                    var value = node?.InnerText?.Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }

                return string.Empty;
            }
            catch
            {
                // Any failure, such as malformed XML or an unreadable file, gives an empty string
                // instead of an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Without a context item the item comes from the master database at a fixed path; with
        /// one, the first item from settings discovery is used, or null when discovery finds none.
        /// </summary>
        private Item GetIxrovikSettingsItem(Item contextItem)
        {
            // If no context item provided, get /sitecore/system/Ixrovik/Settings directly from master database
            if (contextItem == null)
            {
                var masterDb = Sitecore.Data.Database.GetDatabase("master");
                if (masterDb != null)
                {
                    var settingsPath = "/sitecore/system/Ixrovik/Settings";
                    // GetItem gives null when no item exists at that path, which callers report as
                    // a missing settings item.
                    var settingsItem = masterDb.GetItem(settingsPath);
                    return settingsItem;
                }
                else
                {
                    _traceLog.Warn<LicenseService>("GetIxrovikSettingsItem: Master database not available");
                    return null;
                }
            }

            // Use context item to find settings (supports multi-tenant setups)
            var settingsItems = _settingsDiscovery.GetSettingsItems("Ixrovik", contextItem);
            // The null-conditional covers discovery returning no collection as well as an empty
            // one.
            var item = settingsItems?.FirstOrDefault();
            
            return item;
        }

        private void LogInfoOnce(ref int loggedFlag, string message)
        {
            // CompareExchange sets the flag from 0 to 1 atomically and returns the previous value,
            // so only the first caller sees 0 and logs, even when several threads arrive together.
            if (Interlocked.CompareExchange(ref loggedFlag, 1, 0) != 0)
            {
                return;
            }

            _traceLog.Info<LicenseService>(message);
        }

        /// <summary>
        /// Detects if License Data field has changed in a Ixrovik Settings item being saved.
        /// </summary>
        private void OnItemSaving(object sender, EventArgs args)
        {
            try
            {
                // Parameter 0 of the save event is the item being saved; other argument shapes
                // leave it null and the handler returns.
                var item = Event.ExtractParameter(args, 0) as Item;
                if (item == null) return;

                // Check if this is a Ixrovik Settings item
                var ixrovikSettingsPath = "/sitecore/system/Ixrovik/Settings";
                // Only the item at this exact path, compared ignoring case, is handled; settings
                // items found by discovery at other paths are ignored here.
                if (!item.Paths.FullPath.Equals(ixrovikSettingsPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Get License Data field from the item's template
                var licenseDataFieldDefinition = item.Template?.GetField("License Data");
                if (licenseDataFieldDefinition == null) return;

                // Get the second event parameter, which carries the field changes
                var itemParam = Event.ExtractParameter(args, 1);
                if (itemParam == null) return;

                // Get FieldChanges property using reflection
                var itemType = itemParam.GetType();
                // The second parameter's type is not known here, so a property named FieldChanges
                // is read by reflection; when it is absent the result is null and no change is
                // recorded.
                var fieldChangesProperty = itemType.GetProperty("FieldChanges");
                var fieldChangesObj = fieldChangesProperty?.GetValue(itemParam);

                bool hasLicenseDataChange = false;
                
                // Check whether the License Data field ID is a key of the changes
                if (fieldChangesObj is System.Collections.IDictionary dict)
                {
                    hasLicenseDataChange = dict.Contains(licenseDataFieldDefinition.ID);
                }

                // Only register the item as license-cache relevant when License Data actually changes.
                if (hasLicenseDataChange)
                {
                    // Recorded by item ID and removed again in OnItemSaved for the same item.
                    _licenseDataChangedItemIds[item.ID] = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not passed on, so a failure here does not interrupt
                // the save.
                _traceLog.Error<LicenseService>("Error detecting License Data field change in item:saving", ex);
            }
        }

        /// <summary>
        /// Handles item saved event to invalidate license cache when Ixrovik Settings item is modified.
        /// This ensures license changes are reflected immediately without waiting for cache expiry.
        /// </summary>
        private void OnItemSaved(object sender, EventArgs args)
        {
            try
            {
                var item = Event.ExtractParameter(args, 0) as Item;
                if (item == null) return;

                // Check if this is a Ixrovik Settings item
                var ixrovikSettingsPath = "/sitecore/system/Ixrovik/Settings";
                // Any save of the settings item clears the cache, whether or not OnItemSaving
                // recorded a License Data change.
                if (item.Paths.FullPath.Equals(ixrovikSettingsPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Clear cache when the item is saved
                    // This ensures that if License Data was updated, the new license is loaded immediately
                    // Also clears cache if other Ixrovik settings were updated, which is safe and ensures cache consistency
                    _traceLog.Info<LicenseService>($"Ixrovik Settings item saved - clearing license cache (Path: {item.Paths.FullPath})");
                    // Uses the same lock as ValidateLicense so the cleared pair cannot interleave
                    // with a cache write.
                    lock (CacheLock)
                    {
                        _cachedValidation = null;
                        _cacheExpiry = DateTime.MinValue;
                    }

                    // Clean up tracking dictionary to prevent memory leaks
                    _licenseDataChangedItemIds.TryRemove(item.ID, out _);
                }
            }
            catch (Exception ex)
            {
                // As in OnItemSaving, exceptions are logged and not passed on to the code
                // performing the save.
                _traceLog.Error<LicenseService>("Error handling item saved event for license cache invalidation", ex);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>API validate envelope: license + signature + &quot;environment fields&quot; only.</summary>
        private sealed class V2ValidateEnvelopeBody
        {
            /// <summary>
            /// JsonPropertyName fixes each key name, so these names do not depend on the naming
            /// policy in the shared serializer options.
            /// </summary>
            [JsonPropertyName("license")]
            public LicenseData License { get; set; }

            [JsonPropertyName("signature")]
            public string Signature { get; set; }

            [JsonPropertyName("machineName")]
            public string MachineName { get; set; }

            [JsonPropertyName("licenseOwner")]
            public string LicenseOwner { get; set; }

            /// <summary>
            /// Nullable here, but TryValidateV2EnvelopeWithServer always assigns a value from
            /// GetBuildDate.
            /// </summary>
            [JsonPropertyName("ixrovikBuildDate")]
            public DateTime? IxrovikBuildDate { get; set; }
        }
    }
}
