namespace Ixrovik.Server.Security;

/// <summary>One way an account signs in, as the administration screen shows it: its kind, a label
/// a person reads, and the account it signs in as.</summary>
internal sealed record RuntimeSignInMethodDto(string Kind, string Label, string Account);
