namespace Ixrovik.Settings;

/// <summary>A controlled refusal of a review settings write: bad input, an unknown group or mapping, a conflict.</summary>
public sealed class ReviewerSettingsRefusedException : InvalidOperationException
{
    public ReviewerSettingsRefusedException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>A stable machine-readable code the caller branches on; the message is display text only.</summary>
    public string Code { get; }
}
