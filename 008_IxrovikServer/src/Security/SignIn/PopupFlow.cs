namespace Ixrovik.Server.Security.SignIn;

/// <summary>
///  What the interactive connector flow leaves behind for the pop-up handshake: the
///  attempt the pop-up hands back. The "being the pop-up" is carried by the nonce the
///  flow put on the authorization request's <c>state</c> (see <c>ClaimVerificationState</c>);
///  this record only keeps the attempt for the hand-back — it is the attempt the post-login
///  step verified and claimed that the listening window renders into the close-page, so
///  the window knows which of its attempts to run when it hears the mark. Read and cleared
///  on that close once the pop-up has run the attempt.
/// </summary>
public sealed record PopupFlow(string Attempt);
