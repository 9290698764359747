using System;

namespace Ixrovik.Settings;

/// <summary>
/// The durable settings store cannot be used. Distinct from a generic failure so that the deployment layer can
/// tell its operator which store to repair.
/// </summary>
public class SettingsStoreUnavailableException : Exception
{
    /// <summary>
    /// Carries only a message; see the overload below to keep the cause.
    /// </summary>
    public SettingsStoreUnavailableException(string message) : base(message)
    {
    }

    public SettingsStoreUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
