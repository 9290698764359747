/*
 * Carries one code together with the attempt made to redeem it.
 */
namespace Ixrovik.Typo3.Protocol.Requests;

public sealed record PersonLinkRedeemRequest(string Code, string Attempt);
