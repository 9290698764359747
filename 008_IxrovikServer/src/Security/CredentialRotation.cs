namespace Ixrovik.Server.Security;

/// <summary>The outcome of a credential rotation: a fresh secret, or a named refusal.</summary>
public sealed class CredentialRotation
{
    /// <summary>
    /// Private so that a rotation is only built through Rotated or Refused, which keep exactly one
    /// of the two values set.
    /// </summary>
    private CredentialRotation(string? newSecret, string? refusal)
    {
        NewSecret = newSecret;
        Refusal = refusal;
    }

    /// <summary>Gets the fresh secret, or <see langword="null"/> when refused.</summary>
    public string? NewSecret { get; }

    /// <summary>Gets the named refusal, or <see langword="null"/> when rotated.</summary>
    public string? Refusal { get; }

    /// <summary>Creates a successful rotation carrying <paramref name="newSecret"/>.</summary>
    public static CredentialRotation Rotated(string newSecret)
    {
        // Whitespace counts as missing, so a successful rotation never hands out a blank secret.
        if (string.IsNullOrWhiteSpace(newSecret))
        {
            throw new ArgumentException("A rotated secret is required.", nameof(newSecret));
        }
        return new CredentialRotation(newSecret, null);
    }

    /// <summary>Creates a refused rotation naming <paramref name="reason"/>.</summary>
    public static CredentialRotation Refused(string reason)
    {
        // A refusal with a blank reason is rejected, so Refusal is non-null exactly when NewSecret
        // is null.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("A refusal names its reason.", nameof(reason));
        }
        return new CredentialRotation(null, reason);
    }
}
