using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security;

/// <summary>
/// Checks that a request comes from a signed-in administrator and carries the same-origin request proof.
/// </summary>
public static class AdministratorRequests
{
    /// <summary>True for an authenticated principal with the administrator claim or the administrator role.</summary>
    public static bool IsAdministrator(this System.Security.Claims.ClaimsPrincipal principal)
        => principal.Identity?.IsAuthenticated is true
            && (string.Equals(principal.FindFirstValue("ixrovik:is_administrator"), "true", StringComparison.OrdinalIgnoreCase)
            || principal.IsInRole("ixrovik\\Administrators"));

    /// <summary>
    /// A user who is not an administrator is forbidden before the request proof is checked; null
    /// means the mutation may go ahead.
    /// </summary>
    public static IResult? RefuseMutation(HttpContext context)
        => IsAdministrator(context.User)
            ? RefuseWithoutRequestProof(context)
            : TypedResults.Forbid();

    public static IResult? RefuseWithoutRequestProof(HttpContext context)
    {
        try
        {
            // The marker header must be exactly "fetch" with matching case; its absence is treated
            // like a failed token check.
            if (!string.Equals((string?)context.Request.Headers["X-Ixrovik-Request"], "fetch", StringComparison.Ordinal))
            {
                throw new System.Web.Helpers.HttpAntiForgeryException("Missing Ixrovik request marker.");
            }

            RuntimeCsrf.ValidateHeaderToken(context);
            return null;
        }
        catch (System.Web.Helpers.HttpAntiForgeryException)
        {
            // Both the missing marker and a bad token give the same 403 problem, so a caller
            // cannot tell which check failed.
            return TypedResults.Problem("Missing or invalid same-origin request proof.", statusCode: StatusCodes.Status403Forbidden);
        }
    }
}

/// <summary>Mints, checks and burns the administrator setup code; minting is the first administrator's only way in.</summary>
internal sealed class AdministratorSetup(RuntimeUserStore users, IHostEnvironment environment, ILogger<AdministratorSetup> logger)
{
    /// <summary>A code that never arrives is not retried without bound: after so many tries it dies.</summary>
    public const int MaxFailedAttempts = 10;

    public const int MinimumPasswordLength = 12;

    /// <summary>How long an issued setup code stays valid.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromHours(24);

    /// <summary>Unambiguous, easy to read aloud between an administrator and an operator.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int CodeSymbols = 25;

    /// <summary>
    /// Once an administrator is seen, the flag stays set, because an administrator's removal is not
    /// watched here; later checks skip the store.
    /// </summary>
    private volatile bool _administratorExists;

    public string CodeFilePath => Path.Combine(environment.ContentRootPath, "App_Data", "ixrovik", "administrator-setup-code.txt");

    /// <summary>True while no enabled administrator exists.</summary>
    public async Task<bool> IsPendingAsync(CancellationToken cancellationToken)
    {
        if (_administratorExists)
        {
            return false;
        }

        // Only a negative answer is left uncached, so setup stays pending until the store reports
        // an enabled administrator.
        if (!await users.HasEnabledAdministratorAsync(cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        _administratorExists = true;
        return false;
    }

    /// <summary>Issues a fresh code while setup is pending — and deletes the stored code and its file while it is not.</summary>
    public async Task<string?> IssueIfPendingAsync(CancellationToken cancellationToken)
    {
        if (!await IsPendingAsync(cancellationToken).ConfigureAwait(false))
        {
            // When setup is not pending, an old code in the store or on disk is removed so it
            // cannot be used later.
            await users.DeleteAdministratorSetupCodeAsync(cancellationToken).ConfigureAwait(false);
            DeleteCodeFile();
            return null;
        }

        var code = NewCode();
        // Only the hash of the code is stored; the plain code lives only in the returned value and
        // the file.
        await users.IssueAdministratorSetupCodeAsync(Hash(code), DateTime.UtcNow.Add(CodeLifetime), cancellationToken).ConfigureAwait(false);
        WriteCodeFile(code);
        return code;
    }

    public async Task<(AdministratorSetupOutcome Outcome, RuntimeUserRecord? User)> CreateAdministratorAsync(
        string code,
        string userName,
        string displayName,
        string? email,
        string password,
        CancellationToken cancellationToken)
    {
        var result = await users.CreateAdministratorWithSetupCodeAsync(Hash(code), MaxFailedAttempts, userName, displayName, email, password, cancellationToken).ConfigureAwait(false);
        // Both outcomes end setup for good, so the code file is removed even when another request
        // created the administrator first.
        if (result.Outcome is AdministratorSetupOutcome.Created or AdministratorSetupOutcome.AdministratorExists)
        {
            _administratorExists = true;
            DeleteCodeFile();
        }

        return result;
    }

    internal static string NewCode()
    {
        // Twenty-five symbols in groups of five need four dashes, for example
        // ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2, which is twenty-nine characters.
        var builder = new StringBuilder(CodeSymbols + CodeSymbols / 5);
        for (var index = 0; index < CodeSymbols; index++)
        {
            if (index > 0 && index % 5 == 0)
            {
                builder.Append('-');
            }

            // The selection is uniform over all 32 symbols, which gives 5 bits per symbol and 125
            // bits per code.
            builder.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }

        return builder.ToString();
    }

    /// <summary>Operators copy codes out of a log; the dash and the case they drop are typography, not secret.</summary>
    internal static string Normalize(string code)
        => new((code ?? string.Empty).ToUpperInvariant().Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());

    /// <summary>
    /// Hashing the normalized form lets lowercase input or input without dashes match the stored
    /// hash.
    /// </summary>
    internal static byte[] Hash(string code) => SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(code)));

    private void WriteCodeFile(string code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CodeFilePath)!);
            File.WriteAllText(CodeFilePath,
                $"Ixrovik one-time administrator setup code (issued {DateTime.UtcNow:u}, valid {CodeLifetime.TotalHours:0} hours " +
                $"or until an administrator exists; every host start replaces it):{Environment.NewLine}{code}{Environment.NewLine}" +
                $"Open /ixrovik/auth/setup on this host and enter it.{Environment.NewLine}");
            // Setting the mode to owner read and write applies only on Unix; on Windows the file
            // keeps the folder's permissions.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(CodeFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The log line is the fallback; a read-only content folder does not take the host down.
            logger.LogWarning(ex, "The administrator setup code could not be written to {Path}; it is in this log only.", CodeFilePath);
        }
    }

    private void DeleteCodeFile()
    {
        try
        {
            if (File.Exists(CodeFilePath))
            {
                File.Delete(CodeFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The spent administrator setup code file {Path} could not be deleted.", CodeFilePath);
        }
    }
}
