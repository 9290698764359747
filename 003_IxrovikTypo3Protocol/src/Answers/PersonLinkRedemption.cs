namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Answer of the person-link redemption operation.
/// </summary>
/// <param name="Uid">Uid of the person record.</param>
/// <param name="User">Account of the person.</param>
/// <param name="Email">e-mail address of the account.</param>
public sealed record PersonLinkRedemption(long Uid, string User, string Email);
