/*
 * Checks licenses against an RSA public key. The constructor loads the key once from
 * LicenseConstants. Validate then verifies the signature and applies the trial-expiry and
 * build-date rules, and VerifySignature picks between the V1 full-body and V2 envelope formats.
 * The key is read from PEM by hand: the armour lines are stripped, the Base64 payload is decoded,
 * and the DER bytes are walked to get the modulus and exponent for ImportParameters. The
 * _keyLoaded flag is the state shared between construction and verification; while it is false,
 * Validate reports Disabled and VerifySignature returns false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Licensing;

/// <summary>
/// Validates license signatures using RSA public key.
/// </summary>
public class LicenseValidator
{
    /// <summary>
    /// The key object is created in the constructor even when no key is imported; it is used for
    /// verification only once _keyLoaded is true.
    /// </summary>
    private readonly RSA _publicKey;
    private readonly ITraceLog _traceLog;
    /// <summary>
    /// Set only after ImportRsaPublicKeyFromPem succeeds.
    /// </summary>
    private bool _keyLoaded;

    public LicenseValidator(ITraceLog traceLog)
    {
        _traceLog = traceLog;
        _publicKey = RSA.Create();
        _keyLoaded = false;

        _traceLog.Info<LicenseValidator>($"[License] Public key loading: IsLicensingEnabled={LicenseConstants.IsLicensingEnabled}");

        // When licensing is disabled, the object stays usable but every check reports disabled or
        // false; this is not an error.
        if (!LicenseConstants.IsLicensingEnabled)
        {
            _traceLog.Info<LicenseValidator>("[License] Public key: skipped (licensing disabled; no public key configured).");
            return;
        }

        string pem = LicenseConstants.PublicKey;
        if (string.IsNullOrEmpty(pem))
        {
            _traceLog.Info<LicenseValidator>("[License] Public key: skipped (decoded key is empty); licensing disabled.");
            return;
        }

        // Logs only the PEM length and its first line, or the first 40 characters when the PEM has
        // no newline.
        _traceLog.Info<LicenseValidator>($"[License] Public key: PEM length={pem.Length}, first line={(pem.Contains("\n") ? pem.Substring(0, pem.IndexOf('\n')).Trim() : (pem.Substring(0, Math.Min(40, pem.Length)) + "..."))}");

        // A key that is configured but cannot be parsed is fatal: the error is logged and rethrown
        // wrapped in InvalidOperationException, so construction fails instead of producing a
        // disabled validator.
        try
        {
            ImportRsaPublicKeyFromPem(pem);
            _keyLoaded = true;
            var exportWhenLoaded = _publicKey.ExportParameters(false);
            _traceLog.Info<LicenseValidator>($"[License] Public key: loaded successfully. Format={(pem.Contains("BEGIN RSA PUBLIC KEY") ? "PKCS#1" : "PKCS#8")}, ModulusLength={exportWhenLoaded.Modulus?.Length ?? 0}, ExponentLength={exportWhenLoaded.Exponent?.Length ?? 0}");
        }
        catch (Exception ex)
        {
            var message = "Failed to load license public key from constants. The public key may be invalid or corrupted.";
            _traceLog.Error<LicenseValidator>($"[License] Public key: FAILED. {message}", ex);
            throw new InvalidOperationException(message, ex);
        }
    }

    /// <summary>
    /// Both the PKCS#1 and the SubjectPublicKeyInfo armour lines are removed, along with line
    /// breaks and spaces, leaving only Base64. Any other stray character makes FromBase64String
    /// throw, which the constructor turns into InvalidOperationException.
    /// </summary>
    private void ImportRsaPublicKeyFromPem(string pem)
    {
        // Simple PEM to DER conversion for RSA public key
        var base64 = pem
            .Replace("-----BEGIN RSA PUBLIC KEY-----", "")
            .Replace("-----END RSA PUBLIC KEY-----", "")
            .Replace("-----BEGIN PUBLIC KEY-----", "")
            .Replace("-----END PUBLIC KEY-----", "")
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace(" ", "")
            .Trim();

        _traceLog.Info<LicenseValidator>($"[License] Public key: Base64 payload length={base64.Length}");

        var keyBytes = Convert.FromBase64String(base64);
        _traceLog.Info<LicenseValidator>($"[License] Public key: Decoded key bytes length={keyBytes.Length}");

        // .NET Framework 4.8 only has RSA.ExportParameters/ImportParameters. ImportFromPem,
        // ExportPkcs1PublicKey and ExportSubjectPublicKeyInfo are .NET Core 3.0+ only, so we
        // extract the modulus/exponent from the DER by hand (raw bytes) for PKCS#1 or PKCS#8.
        if (pem.Contains("BEGIN RSA PUBLIC KEY"))
        {
            // The format is chosen from the header text of the original PEM, because the armour is
            // no longer present in the decoded bytes.
            _traceLog.Info<LicenseValidator>("[License] Public key: Parsing as PKCS#1 (RSA PUBLIC KEY).");
            var parameters = ParseRsaPublicKey(keyBytes);
            _publicKey.ImportParameters(parameters);
        }
        else
        {
            _traceLog.Info<LicenseValidator>("[License] Public key: Parsing as PKCS#8 (SubjectPublicKeyInfo).");
            var parameters = ParseSubjectPublicKeyInfo(keyBytes);
            _publicKey.ImportParameters(parameters);
        }
    }

    private RSAParameters ParseRsaPublicKey(byte[] keyBytes)
    {
        using var reader = new BinaryReader(new MemoryStream(keyBytes));
        
        // PKCS#1 format: SEQUENCE { modulus INTEGER, exponent INTEGER }
        byte tag = reader.ReadByte();
        if (tag != 0x30) throw new FormatException("Expected SEQUENCE");
        
        // The length is read only to move the reader past it; the two INTEGERs are then read one
        // after the other.
        ReadLength(reader); // sequence length
        
        // Read modulus
        tag = reader.ReadByte();
        if (tag != 0x02) throw new FormatException("Expected INTEGER for modulus");
        int modulusLength = ReadLength(reader);
        byte[] modulus = reader.ReadBytes(modulusLength);
        
        // Remove leading zero if present
        if (modulus[0] == 0)
        {
            // DER INTEGERs are signed, so a modulus whose top bit is set carries a leading zero
            // byte. RSAParameters expects the unsigned big-endian value, so for example 257 bytes
            // starting with zero become 256.
            var trimmed = new byte[modulus.Length - 1];
            Array.Copy(modulus, 1, trimmed, 0, trimmed.Length);
            modulus = trimmed;
        }
        
        // Read exponent
        tag = reader.ReadByte();
        if (tag != 0x02) throw new FormatException("Expected INTEGER for exponent");
        int exponentLength = ReadLength(reader);
        // The exponent is used as read, with no leading-zero trimming.
        byte[] exponent = reader.ReadBytes(exponentLength);
        
        return new RSAParameters
        {
            Modulus = modulus,
            Exponent = exponent
        };
    }

    private RSAParameters ParseSubjectPublicKeyInfo(byte[] keyBytes)
    {
        using var reader = new BinaryReader(new MemoryStream(keyBytes));
        
        // PKCS#8 format: SEQUENCE { algorithm SEQUENCE, publicKey BIT STRING }
        byte tag = reader.ReadByte();
        if (tag != 0x30) throw new FormatException("Expected SEQUENCE");
        
        ReadLength(reader); // sequence length
        
        // Skip algorithm identifier
        tag = reader.ReadByte();
        if (tag != 0x30) throw new FormatException("Expected AlgorithmIdentifier SEQUENCE");
        
        int algLength = ReadLength(reader);
        // The algorithm identifier is skipped by its length; only the BIT STRING after it is
        // parsed.
        reader.ReadBytes(algLength);
        
        // Read public key BIT STRING
        tag = reader.ReadByte();
        if (tag != 0x03) throw new FormatException("Expected BIT STRING");
        
        int bitStringLength = ReadLength(reader);
        // The first BIT STRING content byte holds the count of unused bits, so the embedded PKCS#1
        // key is the remaining bitStringLength - 1 bytes.
        reader.ReadByte(); // unused bits
        byte[] innerKeyBytes = reader.ReadBytes(bitStringLength - 1);
        
        // Parse the inner PKCS#1 structure
        return ParseRsaPublicKey(innerKeyBytes);
    }

    private int ReadLength(BinaryReader reader)
    {
        byte first = reader.ReadByte();
        if ((first & 0x80) == 0)
        {
            // DER short form: a first byte below 0x80 is the length itself, for example 0x2A gives
            // 42.
            return first;
        }

        // DER long form: the low seven bits give how many big-endian length bytes follow, for
        // example 0x82 0x01 0x0A means two bytes giving 266.
        int numBytes = first & 0x7F;
        int length = 0;
        for (int i = 0; i < numBytes; i++)
        {
            length = (length << 8) | reader.ReadByte();
        }
        return length;
    }

    /// <summary>
    /// Verifies the RSA signature of a license.
    /// Supports V1 (full body) and V2 (inner envelope + outer signature) license formats.
    /// </summary>
    public bool VerifySignature(LicenseData license)
    {
        _traceLog.Info<LicenseValidator>($"[License] VerifySignature: start. KeyLoaded={_keyLoaded}, LicenseNull={(license == null)}");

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

        // V2 licenses are checked only against their outer signature; the V1 Signature field is
        // not consulted for them.
        if (license.IsV2EnvelopeFormat)
            return VerifyV2EnvelopeSignature(license);

        if (string.IsNullOrEmpty(license.Signature))
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifySignature: abort - signature is null or empty.");
            return false;
        }

        try
        {
            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: LicenseId={license.LicenseId}, Type={license.Type}, IssuedAt={license.IssuedAt:O} (Kind={license.IssuedAt.Kind}), ExpiresAt={license.ExpiresAt?.ToString("O") ?? "null"}, MaxBuildDate={license.MaxBuildDate?.ToString("O") ?? "null"}, SignatureLength={license.Signature.Length}");

            // Create a copy of the license without signature for signing
            // This must match the exact JSON structure used during signing
            var licenseForSigning = license.WithoutSignature();
            
            // Get the canonical JSON that was signed
            var dataToVerify = licenseForSigning.ToSignableJson();
            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: ToSignableJson length={dataToVerify.Length}");
            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: Signable JSON (full): {dataToVerify}");

            // The signature is Base64 text. Malformed Base64 throws and is caught below, so the
            // method returns false instead of throwing.
            var dataBytes = Encoding.UTF8.GetBytes(dataToVerify);
            var signatureBytes = Convert.FromBase64String(license.Signature);
            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: DataBytesLength={dataBytes.Length}, SignatureBytesLength={signatureBytes.Length}");

            // Export and log public key parameters for debugging
            var exportedParameters = _publicKey.ExportParameters(false);
            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: Using public key ModulusLength={exportedParameters.Modulus?.Length ?? 0}, ExponentLength={exportedParameters.Exponent?.Length ?? 0}");

            // CRITICAL: Must use SHA256 to match the private key signing
            var verified = _publicKey.VerifyData(
                dataBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            _traceLog.Info<LicenseValidator>($"[License] VerifySignature: RSA.VerifyData(SHA256,Pkcs1) => {(verified ? "VALID" : "INVALID")}");
            
            // Log detailed information if verification fails
            if (!verified)
            {
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: FAILED. Signable JSON was: {dataToVerify}");
                // On failure, at most the first 150 data bytes and the first 80 signature
                // characters are logged.
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: Data bytes (hex, first 150): {BitConverter.ToString(dataBytes, 0, Math.Min(150, dataBytes.Length))}");
                _traceLog.Warn<LicenseValidator>($"[License] VerifySignature: Signature (base64, first 80 chars): {license.Signature.Substring(0, Math.Min(80, license.Signature.Length))}...");
            }
            else
            {
                _traceLog.Info<LicenseValidator>($"[License] VerifySignature: SUCCEEDED for LicenseId={license.LicenseId}");
            }
            
            return verified;
        }
        catch (Exception ex)
        {
            _traceLog.Error<LicenseValidator>($"[License] VerifySignature: Exception. {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>Verifies outer RSA signature over v2 inner JSON (licensee, type, issued, expiry, build gate).</summary>
    private bool VerifyV2EnvelopeSignature(LicenseData license)
    {
        if (string.IsNullOrEmpty(license.V2OuterSignature))
        {
            _traceLog.Warn<LicenseValidator>("[License] VerifyV2: abort - V2 outer signature missing.");
            return false;
        }

        try
        {
            // The outer signature covers the inner JSON built from the license without its
            // signature, and it is checked with the same SHA256 and PKCS#1 v1.5 settings as V1.
            var inner = license.WithoutSignature().ToSignableJsonV2Inner();
            var dataBytes = Encoding.UTF8.GetBytes(inner);
            var sigBytes = Convert.FromBase64String(license.V2OuterSignature);
            var ok = _publicKey.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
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
    /// Validates a license (signature + expiry + build compatibility).
    /// </summary>
    public LicenseValidationResult Validate(LicenseData license, DateTime? ixrovikBuildDate = null)
    {
        // The order matters: disabled licensing wins over a missing license, and the signature is
        // checked before expiry or build date, so those dates are used only after the signature
        // has passed.
        if (!_keyLoaded)
        {
            return LicenseValidationResult.Disabled();
        }

        if (license == null)
        {
            return LicenseValidationResult.NoLicense();
        }

        // Verify signature
        if (!VerifySignature(license))
        {
            return LicenseValidationResult.Invalid("Invalid license signature");
        }

        // Check expiry for trial licenses
        if (license.IsTrial && license.ExpiresAt.HasValue && DateTime.UtcNow.Date > license.ExpiresAt.Value.Date)
        {
            // Dates are compared without time of day against today's UTC date, so a trial is still
            // valid on its expiry date and expires the day after. A trial with no ExpiresAt never
            // expires here.
            return LicenseValidationResult.Expired(license);
        }

        // Check build compatibility for perpetual licenses
        // Allow bypass only within the same day (for time zone differences)
        // Use current build date
        var buildDateToCompare = ixrovikBuildDate ?? BuildDateAttribute.GetCurrentBuildDate();
        // This check applies only to non-trial licenses that have a MaxBuildDate; a build date
        // equal to DateTime.MinValue skips it.
        if (!license.IsTrial && license.MaxBuildDate.HasValue && buildDateToCompare != DateTime.MinValue)
        {
            // Only allow bypass if build dates are the same day (considering time zones)
            var buildDateOnly = buildDateToCompare.Date;
            var maxBuildDateOnly = license.MaxBuildDate.Value.Date;
            
            // Only whole days count: a build later on the same calendar day as MaxBuildDate still
            // passes, and only a build on a later day is rejected as too new.
            if (buildDateOnly > maxBuildDateOnly)
            {
                return LicenseValidationResult.BuildTooNew(license, buildDateToCompare);
            }
        }

        return LicenseValidationResult.Valid(license);
    }
}
