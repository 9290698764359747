/*
 * Outcome codes for creating a membership user, from validation and duplicate failures to
 * ProviderError.
 */
namespace System.Web.Security
{
    public enum MembershipCreateStatus
    {
        /// <summary>
        /// Zero, so it is the default value.
        /// </summary>
        Success,
        InvalidUserName,
        InvalidPassword,
        InvalidQuestion,
        InvalidAnswer,
        InvalidEmail,
        DuplicateUserName,
        DuplicateEmail,
        UserRejected,
        InvalidProviderUserKey,
        DuplicateProviderUserKey,
        ProviderError
    }
}
