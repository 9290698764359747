/*
 * Takes a subject id, user name and deleted flag for an ended account.
 */
namespace Ixrovik.Users;

public interface IAccountEndParticipant
{
    Task AccountEndedAsync(string subjectId, string userName, bool deleted);
}
