using System;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Who may read the entry a comment belongs to. Only an explicit yes from the store admits; a
    /// store read as a person also needs the person's own view to hold the entry, and there an
    /// administrator is judged like everyone else.
    /// </summary>
    public static class CommentEntryAdmission
    {
        /// <summary>Whether the store answers each person from their own view.</summary>
        public static bool AnswersPerPerson(string store) => PersonReadRoute.ReadsAsPerson(store);

        /// <summary>
        /// Whether the store admits <paramref name="person"/> to its view and, where the current
        /// flow reads as that person, the entry is readable there.
        /// </summary>
        public static bool ReaderViewHolds(string store, Guid id, string locale, ActingSubject person)
        {
            if (person == null || PersonReadRoute.StoreRefusalFor(store, person) != null) return false;
            var scope = PersonReadRoute.Current;
            return scope == null || !Equals(scope.Person, person) || ContractAccess.MayRead(store, id, locale) == true;
        }

        /// <summary>
        /// Whether the ambient reader may read the entry at this locale and version. An administrator
        /// passes without the per-entry check only where the store does not answer per person.
        /// </summary>
        public static bool ReaderMayRead(string store, Guid id, string locale, int version, bool isAdministrator)
        {
            if (!CommentIdentity.IsStore(store) || id == Guid.Empty || !CommentIdentity.IsLanguage(locale) || version < 0) return false;
            var perPerson = AnswersPerPerson(store);
            if (isAdministrator && !perPerson) return true;
            if (ContractAccess.MayReadAt(store, id, locale, version) != true) return false;
            return !perPerson || ReaderViewHolds(store, id, locale, ContentSubjects.DescribeAmbient()?.Acting());
        }

        /// <summary>
        /// The check a notification recipient of <paramref name="comment"/> must pass, by user name:
        /// a native row's entry readers (its author alone while unconfirmed), or the readers of a local
        /// row's content target in a store with comment threads. Null when the comment asks nothing
        /// beyond the page's own readers. The coordinates are taken now, so a later change to the
        /// comment does not move the check.
        /// </summary>
        public static Func<string, Task<bool>> RecipientAdmissionFor(Comment comment)
        {
            if (comment == null) return null;
            if (CommentIdentity.IsNative(comment))
            {
                if (!CommentIdentity.IsConfirmedNative(comment))
                {
                    var author = comment.Author;
                    return userName => Task.FromResult(!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(author)
                        && string.Equals(author, userName, StringComparison.OrdinalIgnoreCase));
                }
                return Recipient(comment.MainItemStore, comment.MainItemId, comment.Language, 0);
            }
            if (comment.TargetKind != "content") return null;
            if (!CommentThreads.Offers(comment.TargetStore) && !CommentThreads.Offers(comment.MainItemStore)) return null;
            if (!comment.ItemId.HasValue || !comment.TargetVersion.HasValue) return _ => Task.FromResult(false);
            return Recipient(comment.TargetStore, comment.ItemId.Value, comment.TargetLanguage, comment.TargetVersion.Value);
        }

        private static Func<string, Task<bool>> Recipient(string store, Guid id, string locale, int version) => userName =>
        {
            if (string.IsNullOrWhiteSpace(userName) || !CommentIdentity.IsStore(store) || id == Guid.Empty
                || !CommentIdentity.IsLanguage(locale) || version < 0)
                return Task.FromResult(false);
            var subject = ContentSubjects.DescribeAccount(userName);
            if (subject == null) return Task.FromResult(false);
            var perPerson = AnswersPerPerson(store);
            if (subject.IsAdministrator && !perPerson) return Task.FromResult(true);
            if (ContractAccess.MayReadItemAs(store, id, locale, version, userName) != true) return Task.FromResult(false);
            return Task.FromResult(!perPerson || PersonReadRoute.StoreRefusalFor(store, subject.Acting()) == null);
        };
    }
}
