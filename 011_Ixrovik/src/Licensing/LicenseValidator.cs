/*
 * Checks license signatures against RSA public keys, then checks expiry and build-date limits. The
 * constructor loads the built-in key from LicenseConstants and, only if that succeeds, an optional
 * extra key from host settings. Both keys go into one list that each signature check tries in
 * turn. When licensing is disabled or the built-in key is empty, no key loads, signature checks
 * return false and Validate reports Disabled. Keys are parsed by hand from PEM text as PKCS#1 or
 * SubjectPublicKeyInfo DER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Ixrovik.Hosting;

namespace Ixrovik.Licensing;

public class LicenseValidator
{
    public const string AdditionalTrustedPublicKeySetting = "Ixrovik.Licensing.AdditionalTrustedPublicKey";

    private readonly ITraceLog _traceLog;
    private readonly List<RSA> _publicKeys = new List<RSA>();
    /// <summary>
    /// Only the built-in key sets this flag. LoadAdditionalTrustedKey runs only after the built-in
    /// key has loaded, so a key from settings alone never enables verification.
    /// </summary>
    private bool _keyLoaded;

    public LicenseValidator(ITraceLog traceLog)
    {
        _traceLog = traceLog;
        _keyLoaded = false;

        _traceLog.Info<LicenseValidator>($"[License] Public key loading: IsLicensingEnabled={LicenseConstants.IsLicensingEnabled}");

        if (!LicenseConstants.IsLicensingEnabled)
        {
            _traceLog.Info<LicenseValidator>("[License] Public key: skipped (licensing disabled; no public key configured).");
            return;
        }

        var pem = LicenseConstants.PublicKey;
        if (string.IsNullOrEmpty(pem))
        {
            _traceLog.Info<LicenseValidator>("[License] Public key: skipped (decoded key is empty); licensing disabled.");
            return;
        }

        var firstLine = pem.Contains('\n') ? pem.Substring(0, pem.IndexOf('\n')).Trim() : $"{pem.Substring(0, Math.Min(40, pem.Length))}...";
        _traceLog.Info<LicenseValidator>($"[License] Public key: PEM length={pem.Length}, first line={firstLine}");

        try
        {
            var rsa = RSA.Create();
            ImportRsaPublicKeyFromPem(rsa, pem);
            _publicKeys.Add(rsa);
            _keyLoaded = true;

            var p = rsa.ExportParameters(false);
            var format = pem.Contains("BEGIN RSA PUBLIC KEY") ? "PKCS#1" : "PKCS#8";
            _traceLog.Info<LicenseValidator>($"[License] Public key: loaded successfully. Format={format}, ModulusLength={p.Modulus?.Length ?? 0}, ExponentLength={p.Exponent?.Length ?? 0}");
        }
        catch (Exception ex)
        {
            var reason = "Failed to load license public key from constants. The public key may be invalid or corrupted.";
            _traceLog.Error<LicenseValidator>($"[License] Public key: FAILED. {reason}", ex);
            // A built-in key that fails to parse makes construction throw. A missing key, by
            // contrast, just leaves licensing disabled.
            throw new InvalidOperationException(reason, ex);
        }

        LoadAdditionalTrustedKey();
    }

    private void LoadAdditionalTrustedKey()
    {
        string value;
        try { value = HostSettings.GetSetting(AdditionalTrustedPublicKeySetting, string.Empty); }
        catch (Exception) { return; }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        try
        {
            // The setting may hold PEM text directly; anything else goes through
            // LicenseConstants.DecodeConfiguredKey first. A failed setting read or an empty result
            // adds no key.
            var pem = value.TrimStart().StartsWith("-----BEGIN", StringComparison.Ordinal)
                ? value
                : LicenseConstants.DecodeConfiguredKey(value.Trim());

            if (string.IsNullOrWhiteSpace(pem))
            {
                return;
            }

            var rsa = RSA.Create();
            ImportRsaPublicKeyFromPem(rsa, pem);
            _publicKeys.Add(rsa);
            _traceLog.Info<LicenseValidator>($"[License] Additional trusted public key loaded from settings; {_publicKeys.Count} issuer keys trusted.");
        }
        catch (Exception ex)
        {
            // A bad extra key is only logged as a warning, and the built-in key stays in use.
            _traceLog.Warn<LicenseValidator>($"[License] Additional trusted public key is configured but could not be loaded: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts the signature if any loaded key verifies it over the raw bytes with SHA-256 and
    /// PKCS#1 v1.5 padding. Keys are tried in load order, built-in first.
    /// </summary>
    private bool VerifyWithAnyKey(byte[] dataBytes, byte[] signatureBytes)
    {
        foreach (var rsa in _publicKeys)
        {
            if (rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return true;
            }
        }

        return false;
    }

    private void ImportRsaPublicKeyFromPem(RSA target, string pem)
    {
        // Strips both PEM header styles and all line breaks and spaces, leaving only the Base64
        // body. The original pem text is still used afterwards to choose the parser.
        var keyBase64 = pem
            .Replace("-----BEGIN RSA PUBLIC KEY-----", "")
            .Replace("-----END RSA PUBLIC KEY-----", "")
            .Replace("-----BEGIN PUBLIC KEY-----", "")
            .Replace("-----END PUBLIC KEY-----", "")
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace(" ", "")
            .Trim();

        _traceLog.Info<LicenseValidator>($"[License] Public key: Base64 payload length={keyBase64.Length}");

        var keyBytes = Convert.FromBase64String(keyBase64);
        _traceLog.Info<LicenseValidator>($"[License] Public key: Decoded key bytes length={keyBytes.Length}");

        // Detect PKCS#1 vs PKCS#8. PKCS#1 starts with "RSA PUBLIC KEY"
        if (pem.Contains("BEGIN RSA PUBLIC KEY"))
        {
            // PKCS#1: Direct RSA public key
            _traceLog.Info<LicenseValidator>("[License] Public key: Parsing as PKCS#1 (RSA PUBLIC KEY).");
            var rsaParameters = ParseRsaPublicKey(keyBytes);
            target.ImportParameters(rsaParameters);
        }
        else
        {
            // PKCS#8: SubjectPublicKeyInfo wrapper
            _traceLog.Info<LicenseValidator>("[License] Public key: Parsing as PKCS#8 (SubjectPublicKeyInfo).");
            var rsaParameters = ParseSubjectPublicKeyInfo(keyBytes);
            target.ImportParameters(rsaParameters);
        }
    }

    /// <summary>
    /// Reads a DER RSAPublicKey: a SEQUENCE holding the modulus INTEGER and then the exponent
    /// INTEGER. Only the modulus and exponent are set, so the result holds a public key only.
    /// </summary>
    private RSAParameters ParseRsaPublicKey(byte[] keyBytes)
    {
        using var reader = new BinaryReader(new MemoryStream(keyBytes));

        // SEQUENCE
        var b = reader.ReadByte();
        if (b != 0x30)
        {
            throw new FormatException("Expected SEQUENCE");
        }

        ReadLength(reader);

        // Modulus INTEGER
        b = reader.ReadByte();
        if (b != 0x02)
        {
            throw new FormatException("Expected INTEGER for modulus");
        }

        var modulusLength = ReadLength(reader);
        var n = reader.ReadBytes(modulusLength);

        // Remove leading zero byte if present
        if (n[0] == 0x00)
        {
            // DER puts a zero byte in front when the modulus' top bit is set, which keeps the
            // INTEGER positive. RSAParameters expects the unsigned magnitude, so a 257-byte value
            // with a leading zero becomes a 256-byte modulus.
            var trimmed = new byte[n.Length - 1];
            Array.Copy(n, 1, trimmed, 0, trimmed.Length);
            n = trimmed;
        }

        // Exponent INTEGER
        b = reader.ReadByte();
        if (b != 0x02)
        {
            throw new FormatException("Expected INTEGER for exponent");
        }

        var exponentLength = ReadLength(reader);
        var e = reader.ReadBytes(exponentLength);

        return new RSAParameters
        {
            Modulus = n,
            Exponent = e
        };
    }

    /// <summary>
    /// Unwraps SubjectPublicKeyInfo: skips the AlgorithmIdentifier without checking which algorithm
    /// it names, then hands the BIT STRING's contents to ParseRsaPublicKey.
    /// </summary>
    private RSAParameters ParseSubjectPublicKeyInfo(byte[] keyBytes)
    {
        using var reader = new BinaryReader(new MemoryStream(keyBytes));

        // SEQUENCE
        var b = reader.ReadByte();
        if (b != 0x30)
        {
            throw new FormatException("Expected SEQUENCE");
        }

        ReadLength(reader);

        // AlgorithmIdentifier SEQUENCE - skip
        b = reader.ReadByte();
        if (b != 0x30)
        {
            throw new FormatException("Expected AlgorithmIdentifier SEQUENCE");
        }

        var algLength = ReadLength(reader);
        reader.ReadBytes(algLength); // Skip algorithm identifier

        // BIT STRING containing the RSA public key
        b = reader.ReadByte();
        if (b != 0x03)
        {
            throw new FormatException("Expected BIT STRING");
        }

        var bitStringLength = ReadLength(reader);
        // A BIT STRING's first content byte counts the unused trailing bits, so the key bytes are
        // the remaining length minus one.
        reader.ReadByte(); // Skip unused bits
        var rsaKeyBytes = reader.ReadBytes(bitStringLength - 1);

        return ParseRsaPublicKey(rsaKeyBytes);
    }

    /// <summary>
    /// Decodes a DER length. Below 0x80 the byte is the length itself; otherwise its low seven bits
    /// give how many big-endian bytes follow. For example, 0x82 0x01 0x0A means two bytes follow,
    /// giving 0x010A = 266.
    /// </summary>
    private int ReadLength(BinaryReader reader)
    {
        int length = reader.ReadByte();
        if ((length & 0x80) == 0)
        {
            return length;
        }

        var numBytes = length & 0x7F;
        length = 0;
        for (int i = 0; i < numBytes; i++)
        {
            length = (length << 8) | reader.ReadByte();
        }

        return length;
    }

    /// <summary>
    /// Returns false rather than throwing for each failure: no key, a null license, a missing
    /// signature, bad Base64 or a mismatch. V2 envelope licenses are routed to their own check
    /// before the plain signature is looked at.
    /// </summary>
    public bool VerifySignature(LicenseData license)
    {
        if (!_keyLoaded)
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifySignature: abort - public key not loaded.");
            return false;
        }

        if (license == null)
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifySignature: abort - license is null.");
            return false;
        }

        if (license.IsV2EnvelopeFormat)
        {
            return VerifyV2EnvelopeSignature(license);
        }

        if (string.IsNullOrEmpty(license.Signature))
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifySignature: abort - signature is null or empty.");
            return false;
        }

        try
        {
            // The signed bytes are the UTF-8 encoding of the license's signable JSON with the
            // signature removed. Signer and verifier must therefore produce that JSON byte for
            // byte alike.
            var dataWithSignature = license.WithoutSignature().ToSignableJson();
            var dataBytes = Encoding.UTF8.GetBytes(dataWithSignature);
            var signatureBytes = Convert.FromBase64String(license.Signature);

            var isValid = VerifyWithAnyKey(dataBytes, signatureBytes);
            if (!isValid)
            {
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: FAILED. Signable JSON was: {dataWithSignature}");
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: Data bytes (hex, first 150): {BitConverter.ToString(dataBytes, 0, Math.Min(150, dataBytes.Length))}");
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: Signature (base64, first 80 chars): {license.Signature.Substring(0, Math.Min(80, license.Signature.Length))}...");
            }

            return isValid;
        }
        catch (Exception ex)
        {
            _traceLog.Error<LicenseValidator>($"[License] VerifySignature: Exception. {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// V2 checks only the outer signature, computed over the inner V2 signable JSON of the license
    /// without its signature. A missing outer signature fails at once.
    /// </summary>
    private bool VerifyV2EnvelopeSignature(LicenseData license)
    {
        if (string.IsNullOrEmpty(license.V2OuterSignature))
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifyV2: abort - V2 outer signature missing.");
            return false;
        }

        try
        {
            string innerSignable;
            innerSignable = license.WithoutSignature().ToSignableJsonV2Inner();
            var dataBytes = Encoding.UTF8.GetBytes(innerSignable);
            var outerBytes = Convert.FromBase64String(license.V2OuterSignature);

            var ok = VerifyWithAnyKey(dataBytes, outerBytes);
            _traceLog.Info<LicenseValidator>($"[License] VerifyV2: {(ok ? "VALID" : "INVALID")}");
            return ok;
        }
        catch (Exception ex)
        {
            _traceLog.Error<LicenseValidator>($"[License] VerifyV2: Exception. {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the result: Disabled, NoLicense,
    /// Invalid, Expired, then BuildTooNew, otherwise Valid.
    /// </summary>
    public LicenseValidationResult Validate(LicenseData license, DateTime? ixrovikBuildDate = null)
    {
        if (!_keyLoaded)
        {
            return LicenseValidationResult.Disabled();
        }

        if (license == null)
        {
            return LicenseValidationResult.NoLicense();
        }

        if (!VerifySignature(license))
        {
            return LicenseValidationResult.Invalid("Invalid license signature");
        }

        if (license.IsExpired)
        {
            return LicenseValidationResult.Expired(license);
        }

        // Without an explicit build date, the current build's date is used. DateTime.MinValue
        // skips the build check, as do trial licenses and licenses without MaxBuildDate.
        var effectiveBuildDate = ixrovikBuildDate ?? BuildDateAttribute.GetCurrentBuildDate();
        if (!license.IsTrial && license.MaxBuildDate.HasValue && effectiveBuildDate != DateTime.MinValue)
        {
            // Only calendar dates are compared, so a build later on the same day as MaxBuildDate
            // still passes, while a build one day later returns BuildTooNew.
            if (effectiveBuildDate.Date > license.MaxBuildDate.Value.Date)
            {
                return LicenseValidationResult.BuildTooNew(license, effectiveBuildDate);
            }
        }

        return LicenseValidationResult.Valid(license);
    }
}
