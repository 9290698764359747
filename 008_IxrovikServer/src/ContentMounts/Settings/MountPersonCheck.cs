namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// A CMS's answer on one of its users, asked before a person is linked or signed in through a
/// mount: either the user as the CMS knows them, or the CMS's refusal with its code and a
/// message for the person.
/// </summary>
public abstract record MountPersonCheck
{
    private MountPersonCheck()
    {
    }

    public sealed record Answered(string User, string? Email) : MountPersonCheck;

    public sealed record Refused(string Code, string Message) : MountPersonCheck;
}
