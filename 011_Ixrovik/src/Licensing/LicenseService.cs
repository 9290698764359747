/*
 * Loads, caches, validates and stores the product license, and talks to a license server to check
 * or upgrade a license before it is saved. Stored license JSON comes in two shapes: a v2 envelope
 * with an inner "license" object and an outer "signature" string, and a legacy v1 flat object.
 * ParseLicenseFromStoredJson turns either shape into LicenseData. Reads go through GetLicense and
 * then ValidateLicense, each behind its own five-minute static cache that shares one lock and is
 * shared by every instance. TryStoreLicense checks a v2 envelope locally and then with the server,
 * or sends v1 JSON to the server to get a v2 envelope back, and clears the caches after writing to
 * the store.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Changes;
using Ixrovik.Hosting;
using System.IO;
using Ixrovik.Settings.ItemBacked;

namespace Ixrovik.Licensing
{

    /// <summary>
    /// Instances hold only their injected collaborators. All cached license state lives in static
    /// fields, so a new instance sees whatever earlier instances cached.
    /// </summary>
    public class LicenseService : IDisposable
    {
        /// <summary>
        /// Expiry of _cachedValidation, compared against DateTime.UtcNow. DateTime.MinValue makes
        /// the cached result count as expired.
        /// </summary>
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Expiry of _cachedLicense, set LicenseGetCacheDuration past UtcNow on each reload. It is
        /// kept apart from the validation expiry, so rereading the store and revalidating are timed
        /// independently.
        /// </summary>
        private static DateTime _cachedLicenseExpiry = DateTime.MinValue;
        private static readonly TimeSpan LicenseGetCacheDuration = TimeSpan.FromMinutes(5);
        private readonly LicenseValidator _validator;
        private readonly ITraceLog _traceLog;
        private readonly Settings.ILicenseStore _licenseStore;
        private readonly ICmsLicenseOwnerSource _licenseOwnerSource;
        private static LicenseValidationResult _cachedValidation;
        /// <summary>
        /// Flags for LogInfoOnce: 0 until the first log, then 1 for the rest of the process.
        /// Neither ClearCache nor settings invalidation resets them.
        /// </summary>
        private static int _licenseLoadedLogged;
        private static int _missingLicenseLogged;
        private static LicenseData _cachedLicense;
        /// <summary>
        /// Set to 1 by the first constructor, so only one handler is added to
        /// SettingsCacheInvalidator.Invalidated however many instances are created.
        /// </summary>
        private static int _invalidationHooked;

        public LicenseService(ITraceLog traceLog, Settings.ILicenseStore licenseStore, IContentEventBus contentEvents = null,
            ICmsLicenseOwnerSource licenseOwnerSource = null)
        {
            _traceLog = traceLog;
            _licenseStore = licenseStore;
            // Falls back to NoCmsLicenseOwnerSource.Instance, so _licenseOwnerSource is never null
            // when GetCmsLicenseOwner calls it.
            _licenseOwnerSource = licenseOwnerSource ?? NoCmsLicenseOwnerSource.Instance;
            _validator = new LicenseValidator(traceLog);

            // Interlocked.Exchange returns the old value, so only the first caller on any thread
            // sees 0 and subscribes. The static handler then stays hooked for the life of the
            // process.
            if (System.Threading.Interlocked.Exchange(ref _invalidationHooked, 1) == 0)
            {
                SettingsCacheInvalidator.Invalidated += ClearStaticCaches;
            }
        }

        /// <summary>
        /// Runs on settings invalidation and resets both caches under CacheLock. Setting the
        /// expiries to MinValue makes the next GetLicense and ValidateLicense reload. Unlike
        /// ClearCache, it does not call SystemStatusBuilder.InvalidateCache.
        /// </summary>
        private static void ClearStaticCaches()
        {
            lock (CacheLock)
            {
                _cachedValidation = null;
                _cachedLicense = null;
                _cachedLicenseExpiry = DateTime.MinValue;
                _cacheExpiry = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the license server URL from settings or constants.
        /// </summary>
        /// <returns>The license server URL, or null if licensing is disabled</returns>
        public string GetLicenseServerUrl()
        {
            // With licensing switched off, the null result makes TryStoreLicense skip every server
            // call and rely on local validation only.
            if (!LicenseConstants.IsLicensingEnabled)
                return null;

            // A non-blank setting wins over the constant and is trimmed before it is logged and
            // returned. This logs on every call, and TryStoreLicense may call it several times for
            // one store.
            var settingsUrl = HostSettings.GetSetting("Ixrovik.Licensing.LicenseServerUrl", string.Empty);
            if (!string.IsNullOrWhiteSpace(settingsUrl))
            {
                _traceLog.Info<LicenseService>("Using license server URL from settings: " + settingsUrl.Trim());
                return settingsUrl.Trim();
            }

            // Used only when the setting is blank. An empty constant gives null, which callers
            // treat the same as licensing being disabled.
            var url = LicenseConstants.LicenseServerUrl;
            if (string.IsNullOrEmpty(url))
                return null;

            _traceLog.Info<LicenseService>("Using license server URL from constants: " + url);
            return url;
        }

        /// <summary>
        /// Parses license data from stored database format.
        /// Supports both v2 envelope format (with outer "signature") and legacy v1 flat format.
        /// </summary>
        private LicenseData ParseLicenseFromStoredJson(string licenseJson)
        {
            // A v2 envelope is recognized only when "license" is an object and "signature" is a
            // string. For example, {"license":{...},"signature":"s"} takes this path, while a
            // numeric "signature" falls through to the v1 parse of the whole document. The outer
            // signature is kept on V2OuterSignature, and a missing inner Signature becomes empty
            // string.
            try
            {
                using var doc = JsonDocument.Parse(licenseJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("license", out var innerEl) && root.TryGetProperty("signature", out var outerSigEl)
                    && innerEl.ValueKind == JsonValueKind.Object && outerSigEl.ValueKind == JsonValueKind.String)
                {
                    var inner = JsonSerializer.Deserialize<LicenseData>(innerEl.GetRawText(), LicenseJsonOptions.SystemTextJsonOptions);
                    if (inner == null)
                        return null;
                    inner.Signature = inner.Signature ?? string.Empty;
                    inner.IsV2EnvelopeFormat = true;
                    inner.V2OuterSignature = outerSigEl.GetString();
                    return inner;
                }
            }
            catch (Exception ex)
            {
                // Reached when the text is not JSON or its root is not an object, because
                // TryGetProperty then throws. The v1 parse below runs on the same text, and if
                // that throws too the exception goes to the caller.
                _traceLog.Warn<LicenseService>("Could not parse as v2 envelope, trying v1 flat: " + ex.Message);
            }

            // A document that parsed but lacked the envelope shape gets here without a warning. A
            // JSON null literal yields null.
            var legacy = JsonSerializer.Deserialize<LicenseData>(licenseJson, LicenseJsonOptions.SystemTextJsonOptions);
            return legacy;
        }

        /// <summary>
        /// Applies the same shape test as ParseLicenseFromStoredJson but without deserializing or
        /// logging. Any parse error or non-object root counts as not v2.
        /// </summary>
        private static bool IsStoredLicenseV2EnvelopeJson(string licenseJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(licenseJson);
                var root = doc.RootElement;
                return root.TryGetProperty("license", out var innerEl) && root.TryGetProperty("signature", out var outerEl)
                    && innerEl.ValueKind == JsonValueKind.Object && outerEl.ValueKind == JsonValueKind.String;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the POST body for <c>/api/license/validate</c> from legacy v1 stored JSON.
        /// </summary>
        internal string BuildValidateRequestJsonBody(LicenseData licenseData)
        {
            // Round-trips the LicenseData through the shared serializer options, so the body uses
            // the same property names as storage. Each property is then copied into a compact
            // object, and machineName and licenseOwner are appended only when non-empty. The build
            // date is always written, converted to UTC in the round-trip "o" format, so it ends in
            // Z.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(licenseData, LicenseJsonOptions.SystemTextJsonOptions));
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();
                foreach (var prop in doc.RootElement.EnumerateObject())
                    prop.WriteTo(writer);
                var machine = Environment.MachineName;
                if (!string.IsNullOrEmpty(machine))
                    writer.WriteString("machineName", machine);
                var owner = GetCmsLicenseOwner();
                if (!string.IsNullOrEmpty(owner))
                    writer.WriteString("licenseOwner", owner);
                writer.WriteString("ixrovikBuildDate", GetBuildDate().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Copies only the "license" and "signature" properties of the server reply into a new
        /// indented object and drops any others. The stored text therefore has the shape
        /// IsStoredLicenseV2EnvelopeJson expects. A non-string signature makes GetString throw and
        /// ends in the catch; a JSON null signature is written as empty string.
        /// </summary>
        private static bool TryBuildV2SettingsEnvelopeJson(
            string licenseServerResponseBody,
            out string storageJson,
            out string errorMessage)
        {
            storageJson = null;
            errorMessage = null;
            try
            {
                using var doc = JsonDocument.Parse(licenseServerResponseBody);
                var root = doc.RootElement;
                if (!root.TryGetProperty("license", out var licEl) || !root.TryGetProperty("signature", out var sigEl))
                {
                    errorMessage = "License server returned an unexpected response (missing license or signature)";
                    return false;
                }

                using var ms = new MemoryStream();
                using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("license");
                    licEl.WriteTo(writer);
                    writer.WriteString("signature", sigEl.GetString() ?? "");
                    writer.WriteEndObject();
                }

                storageJson = Encoding.UTF8.GetString(ms.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// POSTs legacy v1 license JSON to <c>/api/license/validate</c> and, on success, builds a v2 envelope
        /// from the server response for <see cref="Settings.ILicenseStore.StoreLicenseData"/>.
        /// </summary>
        private bool TryUpgradeV1ToV2ViaValidate(string v1FlatJson, out string v2EnvelopeJson, out string errorMessage)
        {
            // Deserializes the v1 text, sends it with machine details to the server, and returns
            // the server's envelope for storing. JSON, HTTP and network failures end as false with
            // errorMessage set rather than as an exception.
            v2EnvelopeJson = null;
            errorMessage = null;

            var serverUrl = GetLicenseServerUrl();
            if (string.IsNullOrEmpty(serverUrl))
            {
                errorMessage = "License server URL is not configured";
                return false;
            }

            LicenseData licenseData;
            try
            {
                licenseData = JsonSerializer.Deserialize<LicenseData>(v1FlatJson, LicenseJsonOptions.SystemTextJsonOptions);
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid license JSON: " + ex.Message;
                return false;
            }

            if (licenseData == null)
            {
                errorMessage = "Invalid license data";
                return false;
            }

            string requestJson = BuildValidateRequestJsonBody(licenseData);

            try
            {
                // TrimEnd strips trailing slashes, so a base URL ending in '/' does not produce a
                // double slash before api.
                var req = (HttpWebRequest)WebRequest.Create(serverUrl.TrimEnd('/') + "/api/license/validate");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                // 60000 ms gives a 60 second limit to GetRequestStream and GetResponse.
                req.Timeout = 60000;
                // Both versions are advertised because the body is v1 flat data while the code
                // below expects a v2 envelope in reply.
                req.Headers["X-Api-Version"] = "v1,v2";

                var bytes = Encoding.UTF8.GetBytes(requestJson);
                req.ContentLength = bytes.Length;
                using (var stream = req.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);

                using (var response = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var body = reader.ReadToEnd();
                    // GetResponse throws WebException for error statuses such as 4xx and 5xx. Only
                    // other non-200 codes, such as 204, reach this check.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        errorMessage = $"License server returned {(int)response.StatusCode}: {body}";
                        return false;
                    }

                    if (!TryBuildV2SettingsEnvelopeJson(body, out v2EnvelopeJson, out var parseError))
                    {
                        errorMessage = string.IsNullOrWhiteSpace(parseError)
                            ? "License server returned an unexpected response (missing license or signature)"
                            : parseError;
                        return false;
                    }

                    return true;
                }
            }
            catch (WebException webEx)
            {
                // A WebException carrying an HTTP response supplies the server's error body for
                // errorMessage. Without a response, as on a timeout or failed connection, only the
                // exception message is kept.
                if (webEx.Response is HttpWebResponse errorResponse)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        var errorBody = reader.ReadToEnd();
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
        /// Used for v2 envelopes after local validation has passed. The server must reply 200 with
        /// a JSON "status" of "valid", in any case, for the license to be accepted.
        /// </summary>
        private bool TryValidateV2EnvelopeWithServer(LicenseData inner, out string errorMessage)
        {
            errorMessage = null;
            var serverUrl = GetLicenseServerUrl();
            if (string.IsNullOrEmpty(serverUrl))
            {
                errorMessage = "License server URL is not configured";
                return false;
            }

            // The null-conditional also covers a null inner, which returns here before inner is
            // dereferenced below.
            if (string.IsNullOrEmpty(inner?.V2OuterSignature))
            {
                errorMessage = "V2 envelope signature is missing";
                return false;
            }

            var owner = GetCmsLicenseOwner();
            // An empty machine name or owner is sent as null rather than empty string. The build
            // date goes in as a DateTime and is formatted by the serializer options.
            var body = new V2ValidateEnvelopeBody
            {
                License = inner,
                Signature = inner.V2OuterSignature,
                MachineName = string.IsNullOrEmpty(Environment.MachineName) ? null : Environment.MachineName,
                LicenseOwner = string.IsNullOrEmpty(owner) ? null : owner,
                IxrovikBuildDate = GetBuildDate()
            };
            var requestJson = JsonSerializer.Serialize(body, LicenseJsonOptions.SystemTextJsonOptions);

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(serverUrl.TrimEnd('/') + "/api/license/validate");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Timeout = 60000;
                // Only v2 is advertised here, unlike the upgrade call, because the body is already
                // an envelope.
                req.Headers["X-Api-Version"] = "v2";

                var bytes = Encoding.UTF8.GetBytes(requestJson);
                req.ContentLength = bytes.Length;
                using (var stream = req.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);

                using (var response = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = reader.ReadToEnd();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        errorMessage = $"License server returned {(int)response.StatusCode}: {responseBody}";
                        return false;
                    }

                    // A reply that is not JSON, or a status that is not a string, throws and is
                    // reported by the generic catch with the exception message.
                    using var doc = JsonDocument.Parse(responseBody);
                    if (!doc.RootElement.TryGetProperty("status", out var statusEl))
                    {
                        errorMessage = "License server returned an unexpected response (missing status)";
                        return false;
                    }

                    // The comparison ignores case, so "Valid" or "VALID" pass. Any other value,
                    // e.g. "expired", returns the raw response body as the error.
                    if (!string.Equals(statusEl.GetString(), "valid", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = string.IsNullOrWhiteSpace(responseBody)
                            ? "License server did not accept this license for this machine"
                            : responseBody;
                        return false;
                    }

                    return true;
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response is HttpWebResponse errorResponse)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        var errorBody = reader.ReadToEnd();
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
        /// Gets the current license data.
        /// </summary>
        public LicenseData GetLicense()
        {
            // Serves the cached license while UtcNow is before its expiry; otherwise it reloads
            // from the store inside the lock, so concurrent callers wait for a single reload. A
            // null result, for a missing or unreadable license, is also cached for five minutes.
            lock (CacheLock)
            {
                if (DateTime.UtcNow < _cachedLicenseExpiry)
                    return _cachedLicense;
                _cachedLicense = GetLicenseUncached();
                _cachedLicenseExpiry = DateTime.UtcNow.Add(LicenseGetCacheDuration);
                return _cachedLicense;
            }
        }

        /// <summary>
        /// Wraps the store read so any exception, including a parse failure thrown from
        /// ParseLicenseFromStoredJson, is logged as an error and returns null instead of
        /// propagating.
        /// </summary>
        private LicenseData GetLicenseUncached()
        {
            try
            {
                var licenseJson = _licenseStore.GetLicenseData();
                if (string.IsNullOrWhiteSpace(licenseJson))
                {
                    LogInfoOnce(ref _missingLicenseLogged,
                        "No Ixrovik license data is configured. Further informational missing-license logs will be suppressed until application restart.");
                    return null;
                }

                LogInfoOnce(ref _licenseLoadedLogged,
                    $"Ixrovik license data found ({licenseJson.Length} characters). Further informational license-loaded logs will be suppressed until application restart.");
                return ParseLicenseFromStoredJson(licenseJson);
            }
            catch (Exception ex)
            {
                _traceLog.Error<LicenseService>("Error loading license data", ex);
                return null;
            }
        }

        /// <summary>
        /// Validates the current license.
        /// </summary>
        /// <param name="useCache">Whether to use cached validation result</param>
        /// <returns>License validation result</returns>
        public LicenseValidationResult ValidateLicense(bool useCache = true)
        {
            // The lock is held only while reading the cache; loading and validating run outside
            // it. Two threads that find the cache expired may both validate, and whichever
            // finishes last sets the cached result.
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

            // Even with useCache false, this can return license data cached by GetLicense up to
            // five minutes earlier. Only ClearCache or settings invalidation forces a fresh read
            // from the store.
            var licenseData = GetLicense();
            var result = _validator.Validate(licenseData);

            lock (CacheLock)
            {
                // Stored even when the result is invalid or useCache was false, so cached calls
                // see this result for CacheDuration.
                _cachedValidation = result;
                _cacheExpiry = DateTime.UtcNow.Add(CacheDuration);
            }

            return result;
        }

        /// <summary>
        /// Stores license data. Handles the v2 envelope format and legacy v1 flat JSON.
        /// V2 inputs are validated locally and with the license server; v1 is upgraded via POST
        /// <c>/api/license/validate</c>, then validated locally before storage.
        /// </summary>
        public bool TryStoreLicense(string licenseJsonRaw, out string failureReason)
        {
            // Every rejection, and any unexpected exception, returns false with a readable
            // failureReason. True is returned only after the store write and the cache clear.
            failureReason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(licenseJsonRaw))
                {
                    failureReason = "License data is required";
                    return false;
                }

                // The trimmed text, not the raw input, is checked, sent and stored.
                var trimmed = licenseJsonRaw.Trim();
                // Set on the v2 path, where local validation already ran before the server call
                // and need not repeat.
                var skipLocalValidationAfterServer = false;
                if (IsStoredLicenseV2EnvelopeJson(trimmed))
                {
                    // Parsed and validated locally before the server call, so a license that fails
                    // local rules is rejected without a network request.
                    var v2Check = ParseLicenseFromStoredJson(trimmed);
                    if (v2Check == null)
                    {
                        _traceLog.Warn<LicenseService>("Attempted to store null or unparseable v2 license");
                        failureReason = "Invalid license data";
                        return false;
                    }

                    var v2Pre = _validator.Validate(v2Check);
                    _traceLog.Info<LicenseService>($"StoreLicense (v2) pre-check - IsValid: {v2Pre.IsValid}, Message: {v2Pre.Message}");
                    if (!v2Pre.IsValid)
                    {
                        failureReason = string.IsNullOrWhiteSpace(v2Pre.Message)
                            ? "License validation failed"
                            : v2Pre.Message;
                        return false;
                    }

                    // With no server URL, as when licensing is disabled, a v2 envelope is accepted
                    // on local validation alone.
                    if (!string.IsNullOrEmpty(GetLicenseServerUrl()))
                    {
                        if (!TryValidateV2EnvelopeWithServer(v2Check, out var serverErr))
                        {
                            failureReason = string.IsNullOrWhiteSpace(serverErr)
                                ? "License server did not accept this license for this machine"
                                : serverErr;
                            return false;
                        }
                    }

                    skipLocalValidationAfterServer = true;
                }
                else if (!string.IsNullOrEmpty(GetLicenseServerUrl()))
                {
                    // When a server is configured, v1 input is replaced by the server's v2
                    // envelope, so the envelope is stored rather than the caller's text. Without a
                    // server URL, the v1 text stays unchanged and is stored after local
                    // validation.
                    if (!TryUpgradeV1ToV2ViaValidate(trimmed, out var upgraded, out var upgradeErr))
                    {
                        failureReason = string.IsNullOrWhiteSpace(upgradeErr)
                            ? "Could not activate or upgrade license with the license server"
                            : upgradeErr;
                        return false;
                    }

                    trimmed = upgraded;
                }

                // Parses whichever text is about to be stored: the original v2 envelope, the
                // upgraded envelope, or the unchanged v1 text.
                var licenseData = ParseLicenseFromStoredJson(trimmed);
                if (licenseData == null)
                {
                    _traceLog.Warn<LicenseService>("Attempted to store null or unparseable license");
                    failureReason = "Invalid license data";
                    return false;
                }

                _traceLog.Info<LicenseService>($"StoreLicense called - LicenseId: {licenseData.LicenseId}, V2Envelope: {licenseData.IsV2EnvelopeFormat}");
                _traceLog.Info<LicenseService>("Validating license before storage...");
                _traceLog.Info<LicenseService>("License details - LicenseId: " + licenseData.LicenseId + ", Type: " + licenseData.Type);

                // Runs for upgraded and unchanged v1 input. For an upgraded license, this checks
                // the server's returned data locally before it is saved.
                if (!skipLocalValidationAfterServer)
                {
                    var validationResult = _validator.Validate(licenseData);
                    _traceLog.Info<LicenseService>($"Validation result - IsValid: {validationResult.IsValid}, Status: {validationResult.Status}, Message: {validationResult.Message}");
                    if (!validationResult.IsValid)
                    {
                        _traceLog.Warn<LicenseService>("❌ Attempted to store invalid license: " + validationResult.Message);
                        _traceLog.Warn<LicenseService>("Validation failed - Status: " + validationResult.Status + ", Message: " + validationResult.Message);
                        failureReason = string.IsNullOrWhiteSpace(validationResult.Message)
                            ? "License validation failed"
                            : validationResult.Message;
                        return false;
                    }
                }

                // The caches are cleared only after the store write succeeds. If the store throws,
                // the catch reports failure and the caches keep their earlier contents.
                _licenseStore.StoreLicenseData(trimmed);
                _traceLog.Info<LicenseService>($"License data stored ({trimmed.Length} characters)");
                ClearCache();
                _traceLog.Info<LicenseService>("License cache invalidated");
                _traceLog.Info<LicenseService>("License stored successfully (LicenseId: " + licenseData.LicenseId + ")");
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
        /// Clears the validation cache. Call this when the license is stored.
        /// </summary>
        public void ClearCache()
        {
            // Resets both caches the same way as the settings invalidation handler. It then also
            // calls SystemStatusBuilder.InvalidateCache, outside the lock.
            lock (CacheLock)
            {
                _cachedValidation = null;
                _cachedLicense = null;
                _cachedLicenseExpiry = DateTime.MinValue;
                _cacheExpiry = DateTime.MinValue;
            }
            SystemStatusBuilder.InvalidateCache();
        }

        /// <summary>
        /// Removes stored license data from storage and clears caches.
        /// </summary>
        public bool ClearStoredLicense()
        {
            // The store is cleared before the caches. If ClearLicenseData throws, false is
            // returned and the caches are left as they were.
            try
            {
                _licenseStore.ClearLicenseData();
                _traceLog.Info<LicenseService>("ClearStoredLicense: Cleared license data");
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
        public bool HasFeature(string feature)
        {
            // Uses the cached validation, so within CacheDuration a feature check costs no store
            // read or validation. An invalid result or a null License gives false before the
            // feature name is looked up.
            var validation = ValidateLicense(true);
            if (!validation.IsValid || validation.License == null)
                return false;
            return validation.License.HasFeature(feature);
        }

        /// <summary>
        /// Gets the build date of Ixrovik from the compiled assembly.
        /// </summary>
        public DateTime GetBuildDate() => BuildDateAttribute.GetCurrentBuildDate();

        /// <summary>
        /// Gets the CMS license owner from the consumer-registered source.
        /// </summary>
        public string GetCmsLicenseOwner()
        {
            // Any exception from the owner source, or a null result, becomes empty string. Callers
            // therefore only test for empty and never get an exception from here.
            try
            {
                return _licenseOwnerSource.GetLicenseOwner() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// CompareExchange moves the flag from 0 to 1 atomically, so only the first caller across
        /// all threads and instances logs. The flag is passed by ref, so the static field itself
        /// changes.
        /// </summary>
        private void LogInfoOnce(ref int loggedFlag, string message)
        {
            if (System.Threading.Interlocked.CompareExchange(ref loggedFlag, 1, 0) != 0)
                return;
            _traceLog.Info<LicenseService>(message);
        }

        public void Dispose()
        { }

        /// <summary>
        /// Request body for v2 validation. The JsonPropertyName attributes fix the wire names
        /// regardless of any naming policy in the serializer options.
        /// </summary>
        private sealed class V2ValidateEnvelopeBody
        {
            [JsonPropertyName("license")]
            public LicenseData License { get; set; }

            [JsonPropertyName("signature")]
            public string Signature { get; set; }

            [JsonPropertyName("machineName")]
            public string MachineName { get; set; }

            [JsonPropertyName("licenseOwner")]
            public string LicenseOwner { get; set; }

            [JsonPropertyName("ixrovikBuildDate")]
            public DateTime? IxrovikBuildDate { get; set; }
        }
    }
}
