using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.Reviews;

namespace Ixrovik.Server.Security;

/// <summary>
/// The review-link signing key read from — and, on first use, generated and persisted to —
/// [Ixrovik.ReviewLinkSigningKey], so a zero-config install survives a restart without the
/// operator setting Ixrovik.ReviewUnlockSecret themselves. A configured key always wins.
///
/// The value is a key, so it is sealed at rest with ASP.NET Core Data Protection. A restart that comes
/// back with a different key ring cannot unprotect the stored value, so that is surfaced as an operator
/// error rather than a silently reissued key.
///
/// Thread-safe: the key is computed at most once per process, and the first caller serialises the
/// check-and-insert so concurrent first requests cannot generate two different keys.
/// </summary>
internal sealed class StoredReviewLinkSigningKey : IReviewLinkSigningKey
{
    // Every persisted signing key depends on this purpose string; it must never change.
    private const string ProtectorPurpose = "Ixrovik.ReviewLinkSigningKey.v1";
    /// <summary>
    /// 32 random bytes, handed out as Base64 (44 characters) after unprotecting.
    /// </summary>
    private const int KeyBytes = 32;

    private readonly string _connectionString;
    private readonly IDataProtector _protector;
    private readonly IReviewLinkSigningKey _configured;
    private readonly ILogger _logger;

    // Double-checked: the steady state is a plain field read with no lock taken. A null result is not
    // cached.
    private string? _key;
    /// <summary>
    /// Guards only the first computation; later readers return through the volatile read without
    /// locking.
    /// </summary>
    private readonly object _gate = new();

    public StoredReviewLinkSigningKey(
        string connectionString,
        IDataProtectionProvider dataProtection,
        ILogger<StoredReviewLinkSigningKey> logger,
        IReviewLinkSigningKey? configured = null)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("The review link signing key requires the Ixrovik SQL connection string.", nameof(connectionString));
        }
        _connectionString = connectionString;
        _protector = (dataProtection ?? throw new ArgumentNullException(nameof(dataProtection))).CreateProtector(ProtectorPurpose);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without an explicit source, a host setting over no settings snapshot is consulted.
        _configured = configured ?? new HostSettingReviewLinkSigningKey((Ixrovik.Hosting.IHostSettings)null!);
    }

    /// <summary>
    /// Replaces the IReviewLinkSigningKey registration with this stored source, so the key is generated,
    /// stored and reused across restarts.
    /// </summary>
    internal static void Compose(IServiceCollection services, string connectionString)
    {
        // Replace swaps the existing IReviewLinkSigningKey registration; the stored source is
        // built without a configured argument, so it falls back to the host setting source.
        services.Replace(ServiceDescriptor.Singleton<IReviewLinkSigningKey>(sp => new StoredReviewLinkSigningKey(
            connectionString,
            sp.GetRequiredService<IDataProtectionProvider>(),
            sp.GetRequiredService<ILogger<StoredReviewLinkSigningKey>>())));
    }

    public string? Get()
    {
        if (Volatile.Read(ref _key) is { } cached)
        {
            return cached;
        }

        lock (_gate)
        {
            // Re-check under the lock: another thread may have published the key while this one
            // waited.
            if (_key is not null)
            {
                return _key;
            }

            // A configured key is taken before the database is touched, so a configured install
            // never opens a connection here.
            var configuredKey = _configured.Get();

            if (configuredKey is not null)
            {
                _logger.LogInformation("review-link key=configured");
                // Published only after the key is known, so lock-free readers never see a
                // half-decided value.
                Volatile.Write(ref _key, configuredKey);
                return configuredKey;
            }

            // Any SQL or unprotect failure propagates and leaves _key null, so the next call tries
            // again.
            var (key, generated) = ReadOrCreate();
            _logger.LogInformation(generated ? "review-link key=stored (generated now)" : "review-link key=stored");
            Volatile.Write(ref _key, key);
            return key;
        }
    }

    private (string Key, bool Generated) ReadOrCreate()
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        // Reading first avoids generating and protecting a candidate on every restart.
        if (ReadRow(connection) is { } existing)
        {
            return (Unprotect(existing), false);
        }

        var candidate = RandomNumberGenerator.GetBytes(KeyBytes);
        var candidateProtected = _protector.Protect(candidate);

        // MERGE with HOLDLOCK holds the key-range lock across the whole statement, so concurrent first
        // writers cannot both insert; whichever row exists afterwards wins.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                MERGE [dbo].[Ixrovik.ReviewLinkSigningKey] WITH (HOLDLOCK) AS target
                USING (SELECT CAST(1 AS tinyint) AS [SingletonId]) AS source
                ON target.[SingletonId] = source.[SingletonId]
                WHEN NOT MATCHED THEN INSERT ([SingletonId], [ProtectedKey], [CreatedUtc])
                    VALUES (1, @ProtectedKey, SYSUTCDATETIME());
                """;
            command.Parameters.Add("@ProtectedKey", System.Data.SqlDbType.VarBinary, -1).Value = candidateProtected;
            command.ExecuteNonQuery();
        }

        // Re-read rather than trusting the candidate: if another writer's row won the MERGE, its
        // key is the one everyone must use.
        var winner = ReadRow(connection) ?? throw new InvalidOperationException(
            "The review link signing key row is missing right after it was written.");
        var key = Unprotect(winner);
        // Generated is true only when the stored key matches this call's candidate, i.e. this
        // process inserted it.
        return (key, string.Equals(key, Convert.ToBase64String(candidate), StringComparison.Ordinal));
    }

    private static byte[]? ReadRow(SqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT [ProtectedKey] FROM [dbo].[Ixrovik.ReviewLinkSigningKey] WHERE [SingletonId] = 1;";
        // Null when the row is absent or the column is NULL; both lead to a new candidate.
        return command.ExecuteScalar() as byte[];
    }

    private string Unprotect(byte[] protectedKey)
    {
        try
        {
            return Convert.ToBase64String(_protector.Unprotect(protectedKey));
        }
        catch (CryptographicException exception)
        {
            // A key ring mismatch becomes an operator error naming the two ways out, instead of
            // reissuing a key that would invalidate existing links.
            throw new InvalidOperationException(
                "The stored review link signing key cannot be read with this installation's Data Protection key ring. " +
                    "Set Ixrovik.ReviewUnlockSecret or delete the row of [Ixrovik.ReviewLinkSigningKey].",
                exception);
        }
    }
}
