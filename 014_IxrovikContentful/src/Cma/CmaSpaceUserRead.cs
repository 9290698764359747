namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The result of reading one current Space member by Contentful user id.
/// </summary>
public abstract record CmaSpaceUserRead
{
    /// <summary>
    /// The private constructor means Found and Unknown are the only possible cases, so a switch
    /// over them is exhaustive.
    /// </summary>
    private CmaSpaceUserRead()
    {
    }

    /// <summary>
    /// The id is a current Space member.
    /// </summary>
    public sealed record Found(CmaSpaceUser User) : CmaSpaceUserRead;

    /// <summary>
    /// Space membership could not be proven.
    /// </summary>
    public sealed record Unknown(CmaCommentReadFailure Failure, string Reason) : CmaSpaceUserRead;
}
