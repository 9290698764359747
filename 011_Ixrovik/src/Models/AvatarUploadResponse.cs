#nullable disable
namespace Ixrovik.Models;

/// <summary>Response of an avatar upload: the address the stored avatar is served at.</summary>
[PreserveNames]
public class AvatarUploadResponse
{
    public string AvatarUrl { get; set; }
}
