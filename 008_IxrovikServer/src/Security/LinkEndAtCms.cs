/*
 * Six outcomes for a link ending at the CMS; EndedAtCms is zero.
 */
namespace Ixrovik.Server.Security;

public enum LinkEndAtCms
{
    EndedAtCms = 0,
    NothingAtCms = 1,
    KeptForAnotherLink = 2,
    NotSent = 3,
    Failed = 4,
    AlreadyEnded = 5,
}
