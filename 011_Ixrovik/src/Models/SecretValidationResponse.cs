#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Response from <c>ValidateSecret</c>. <c>SecretValid</c> is whether
/// the submitted secret matched; <c>RequiresSecret</c> is whether a
/// secret is needed; <c>Expired</c> is whether the stored secret has
/// passed its expiry.
/// </summary>
[PreserveNames]
public class SecretValidationResponse
{
    /// <summary>
    /// The three flags are set independently of each other.
    /// </summary>
    public bool SecretValid { get; set; }
    public bool RequiresSecret { get; set; }
    public bool Expired { get; set; }
}
