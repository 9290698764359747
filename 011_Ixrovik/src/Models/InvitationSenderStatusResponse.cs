#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Shape returned from <c>GetSenderStatus</c>. <c>Configured</c>
/// tells whether the host can deliver an invitation.
/// </summary>
[PreserveNames]
public class InvitationSenderStatusResponse
{
    /// <summary>
    /// Message gives the reason when the status is false.
    /// </summary>
    public bool Configured { get; set; }
    public string Message { get; set; }
}
