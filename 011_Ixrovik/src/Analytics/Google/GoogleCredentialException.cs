namespace Ixrovik.Analytics.Google;

/// <summary>
/// A Google credential could not be read or was refused: a malformed connection string, an unreadable
/// or invalid key file, or a token endpoint that turned the credential down.
/// </summary>
public class GoogleCredentialException : Exception
{
    public GoogleCredentialException(string message) : base(message)
    {
    }
}
