namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
///  The product side of CmsIntegration.md's portal handshake: the mount-side prefilled
///  link redeemed once the user has signed in at the pane the mount sent them to. Carried
///  through the interactive flow's post-login step beside the returned pane address —
///  <see cref="User"/> is the product's own user identifier (the same handle the product
///  hands a trust payload — its login on a rich product, the email on a blog) and becomes
///  <c>ixrovik:cms_user_id</c> on the hop claim; <see cref="Email"/> the email the link
///  targets, double-checked (case-insensitively, the way the product keys its users) against
///  the vault-held token the redemption reads, so a stale or tampered link's redemption
///  finds no free token.
/// </summary>
public sealed record ConnectorLinkRedemption(string User, string Email);
