namespace Ixrovik.Agents.Execution;

/// <summary>
/// The system line that tells an agent which model its turn runs on.
/// </summary>
public static class AgentModelIdentityFormatter
{
    /// <summary>
    /// Names the model by its display name, adding its model id when that differs and the
    /// provider when known; null when neither a display name nor a model id is given.
    /// </summary>
    public static string Format(string displayName, string modelName, string providerName)
    {
        var shown = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : modelName?.Trim();
        if (string.IsNullOrWhiteSpace(shown))
        {
            return null;
        }

        var identity = shown;
        if (!string.IsNullOrWhiteSpace(modelName)
            && !string.Equals(modelName.Trim(), shown, StringComparison.OrdinalIgnoreCase))
        {
            identity += $" (model id {modelName.Trim()})";
        }

        if (!string.IsNullOrWhiteSpace(providerName))
        {
            identity += $", served by {providerName.Trim()}";
        }

        return $"This turn runs on the model {identity}. If asked which model you are, answer with this.";
    }
}
